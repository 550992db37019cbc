/*
 * Declares kernel32 calls to open a process by id, read its executable's full path and close the
 * handle. Each handle from OpenProcess needs a matching CloseHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DorlaRex
{
    /// <summary>kernel32 calls used to find where a running client lives. Windows only: elsewhere they throw.</summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
