/*
 * Declares kernel32's IsWow64Process, which tells whether a process handle runs as 32-bit on
 * 64-bit Windows; a false return means the call failed.
 */
using System;
using System.Runtime.InteropServices;

namespace Welletec.GARVANEX.MiniDump
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool IsWow64Process([In] IntPtr process, [Out] out bool wow64Process);
    }
}
