// Stand-in for the Windows API: the Win32 RECT structure (no native code behind it).
using System.Runtime.InteropServices;

namespace RALRAREX.WinAPI
{
    /// <summary>
    /// Rectangle by its edges, laid out as the Win32 RECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
