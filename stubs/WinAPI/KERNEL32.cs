// Stand-in for the Windows API (kernel32): each call does its work through managed .NET.
using System;
using System.IO;

namespace RALRAREX.WinAPI
{
    public static partial class KERNEL32
    {
        /// <summary>
        /// Delete a file; false if it does not exist or can't be deleted (as Win32 DeleteFile).
        /// </summary>
        public static bool DeleteFile(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
