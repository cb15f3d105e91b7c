// Stand-in for msiexec.exe, the Windows Installer's command line (a host program that this machine
// lacks). "/x {ProductCode}" (or "/x{ProductCode}") removes the product as the Windows Installer
// stand-in does (its Uninstall key and cached package); other switches and properties (REBOOT=R,
// /qn) are accepted and ignored. Exit code 0, or 1605 when the product is not installed, as
// msiexec gives.
using System;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace Msiexec
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int x = Array.FindIndex(args, a => a.StartsWith("/x", StringComparison.OrdinalIgnoreCase));
            if (x < 0)
                return 0;
            string productCode = args[x].Length > 2 ? args[x].Substring(2) : args.ElementAtOrDefault(x + 1);
            if (productCode == null)
                return 1605;
            try
            {
                Installer.Remove(productCode);
                return 0;
            }
            catch (InstallerException ex)
            {
                return ex.ErrorCode;
            }
        }
    }
}
