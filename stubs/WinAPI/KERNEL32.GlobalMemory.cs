// Stand-in for the Windows API (kernel32 global memory): an HGLOBAL is a block of unmanaged memory from
// Marshal.AllocHGlobal whose first 8 bytes hold its size; GlobalLock hands out the bytes after them.
using System;
using System.Runtime.InteropServices;

namespace RALRAREX.WinAPI
{
    public static partial class KERNEL32
    {
        private const int GLOBAL_HEADER_LENGTH = 8;

        /// <summary>
        /// Allocate a global memory block of dwBytes bytes (uFlags are not used: the block is never moved).
        /// </summary>
        public static IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes)
        {
            IntPtr hMem = Marshal.AllocHGlobal(new IntPtr((long)dwBytes.ToUInt64() + GLOBAL_HEADER_LENGTH));
            Marshal.WriteInt64(hMem, (long)dwBytes.ToUInt64());
            return hMem;
        }

        public static IntPtr GlobalLock(IntPtr hMem)
        {
            return hMem == IntPtr.Zero ? IntPtr.Zero : hMem + GLOBAL_HEADER_LENGTH;
        }

        public static bool GlobalUnlock(IntPtr hMem)
        {
            return false; // the lock count is always zero after the call
        }

        public static UIntPtr GlobalSize(IntPtr hMem)
        {
            return hMem == IntPtr.Zero ? UIntPtr.Zero : new UIntPtr((ulong)Marshal.ReadInt64(hMem));
        }

        /// <summary>
        /// Free the block; IntPtr.Zero on success, as the Win32 call.
        /// </summary>
        public static IntPtr GlobalFree(IntPtr hMem)
        {
            if (hMem != IntPtr.Zero)
                Marshal.FreeHGlobal(hMem);
            return IntPtr.Zero;
        }
    }
}
