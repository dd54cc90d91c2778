// Stand-in for the Windows API (gdi32): each call does its work through managed .NET.
using System;

namespace RALRAREX.WinAPI
{
    public static class GDI32
    {
        /// <summary>
        /// Release a font handle got from Font.ToHfont(). Without gdi32 that handle belongs to
        /// the managed Font and is released by Font.Dispose, so there is nothing left to free;
        /// false for a null handle, as Win32 DeleteObject.
        /// </summary>
        public static bool DeleteObject(IntPtr hObject)
        {
            return hObject != IntPtr.Zero;
        }
    }
}
