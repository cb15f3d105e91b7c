// Stand-in for Microsoft.Deployment.WindowsInstaller (the Windows Installer, a host program that
// this machine lacks). Products are the GUID-named keys under
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall, as Windows lists them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Microsoft.Deployment.WindowsInstaller
{
    [Flags]
    public enum UserContexts { None = 0, UserManaged = 1, UserUnmanaged = 2, Machine = 4, All = 7 }

    /// <summary>
    /// An installer database; the stand-in opens none of its own.
    /// </summary>
    public class Database { }

    public class ProductInstallation
    {
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public string ProductCode { get; }

        public ProductInstallation(string productCode) { ProductCode = productCode; }

        private object Value(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + @"\" + ProductCode, false))
                return key?.GetValue(name);
        }

        public bool IsInstalled => Value("DisplayName") != null;
        public string ProductName => Value("DisplayName")?.ToString();
        public Version ProductVersion => Value("DisplayVersion") is object v ? new Version(v.ToString()) : null;
        public string LocalPackage => Value("LocalPackage")?.ToString();

        /// <summary>
        /// userSid and context are ignored here: products are read only from the machine-wide
        /// Uninstall key, from subkeys whose names start with a brace and have a DisplayName. The
        /// real method asks the Windows Installer and filters by user and context.
        /// </summary>
        public static IEnumerable<ProductInstallation> GetProducts(string productCode, string userSid, UserContexts context)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey, false))
            {
                var names = key?.GetSubKeyNames() ?? new string[0];
                return names.Where(n => n.StartsWith("{") && (productCode == null || n.Equals(productCode, StringComparison.OrdinalIgnoreCase)))
                    .Select(n => new ProductInstallation(n)).Where(p => p.IsInstalled).ToList();
            }
        }
    }
}
