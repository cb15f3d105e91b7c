/*
 * NetGetJoinInformation returns 0 on success and fills domain with a buffer that must be released
 * with NetApiBufferFree. The status values follow the Windows join-status order, where 3 means
 * joined to a domain.
 */
using System;
using System.Runtime.InteropServices;

namespace Welletec.GARVANEX.DiagnosticService
{
    /// <summary>
    /// netapi32 calls for Test.IsInDomain.
    /// </summary>
    public static class Win32
    {
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr Buffer);
    }
}
