// Stand-in for Microsoft.Deployment.WindowsInstaller.Package.InstallPackage (DTF's reader of an
// .msi package). The package's Property and File tables are read with msiinfo (Debian msitools).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller.Package
{
    /// <summary>
    /// Пакет установщика, открытый для чтения.
    /// </summary>
    public class InstallPackage : IDisposable
    {
        /// <summary>
        /// The Property table, name to value.
        /// </summary>
        internal readonly Dictionary<string, string> Properties;

        /// <summary>
        /// The long names of the File table's files.
        /// </summary>
        internal readonly List<string> Files;

        public InstallPackageProperties Property { get; }

        public InstallPackage(string packagePath, DatabaseOpenMode openMode)
        {
            Properties = Export(packagePath, "Property").ToDictionary(r => r[0], r => r[1]);
            // FileName is "short|long", or the long name alone.
            Files = Export(packagePath, "File").Select(r => r[2].Split('|').Last()).ToList();
            Property = new InstallPackageProperties(Properties);
        }

        /// <summary>
        /// The rows of a table as msiinfo exports it: tab-separated, after three header lines
        /// (column names, column types, table name and keys).
        /// </summary>
        private static IEnumerable<string[]> Export(string packagePath, string table)
        {
            var info = new ProcessStartInfo("msiinfo", "export \"" + packagePath + "\" " + table)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(info))
            {
                string text = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InstallerException(1619, "This installation package could not be opened: " + packagePath + ": " + error.Trim());
                return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(3).Select(l => l.Split('\t')).ToList();
            }
        }

        public void Dispose() { }
    }

    public class InstallPackageProperties
    {
        private readonly Dictionary<string, string> properties;

        internal InstallPackageProperties(Dictionary<string, string> properties) { this.properties = properties; }

        /// <summary>
        /// The property's value, or null when the package does not set it.
        /// </summary>
        public string this[string name] => properties.TryGetValue(name, out var value) ? value : null;
    }
}
