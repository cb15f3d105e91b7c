// Stand-in for msiexec.exe, the Windows Installer's command line (a host program that this machine
// lacks). "/x {ProductCode}" (or "/x{ProductCode}") removes the product's registration, the key
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<ProductCode>, and the cached package it
// names; other switches and properties (REBOOT=R, /qn) are accepted and ignored.
// Exit code 0, or 1605 when the product is not installed, as msiexec gives.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Msiexec
{
    internal static class Program
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private static int Main(string[] args)
        {
            int x = Array.FindIndex(args, a => a.StartsWith("/x", StringComparison.OrdinalIgnoreCase));
            if (x < 0)
                return 0;
            string productCode = args[x].Length > 2 ? args[x].Substring(2) : args.ElementAtOrDefault(x + 1);
            if (productCode == null)
                return 1605;
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\" + productCode, false))
            {
                if (key == null)
                    return 1605;
                string localPackage = key.GetValue("LocalPackage")?.ToString();
                if (localPackage != null && File.Exists(localPackage))
                    File.Delete(localPackage);
            }
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + @"\" + productCode, false);
            return 0;
        }
    }
}
