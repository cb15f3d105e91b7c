// Stand-in for Microsoft.Deployment.WindowsInstaller.Installer (the Windows Installer engine,
// a host program that this machine lacks). A product is installed by registering it under
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<ProductCode> (DisplayName,
// DisplayVersion, Publisher, LocalPackage) with a copy of its package in the local package cache,
// and removed (REMOVE=ALL) by deleting both. The package's files are not laid out; a running
// process named like one of them is reported as files in use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller.Package;
using Microsoft.Win32;

// msiexec's stand-in removes a product through Installer.Remove.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("msiexec")]

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum DatabaseOpenMode { ReadOnly = 0 }

    public enum InstallUIOptions { Default = 1, Silent = 2 }

    [Flags]
    public enum InstallLogModes { None = 0, Verbose = 0x10, FilesInUse = 0x200, PropertyDump = 0x400 }

    public enum InstallMessage { FilesInUse = 0x09000000 }

    public enum MessageButtons { RetryCancel = 5 }

    public enum MessageIcon { Warning = 0x30 }

    public enum MessageDefaultButton { Button1 = 0 }

    public enum MessageResult { None = 0, Cancel = 2, Retry = 4 }

    /// <summary>
    /// Обработчик сообщений установщика, заменяющий его собственный интерфейс.
    /// </summary>
    public delegate MessageResult ExternalUIHandler(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton);

    /// <summary>
    /// Ошибка установщика с его кодом (1602 - отменено пользователем, 1619 - пакет не открыт).
    /// </summary>
    public class InstallerException : Exception
    {
        public int ErrorCode { get; }

        public InstallerException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
    }

    public static class Installer
    {
        /// <summary>
        /// The local package cache (Windows keeps it in %WINDIR%\Installer).
        /// </summary>
        internal static readonly string PackageCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Installer");

        private static InstallUIOptions uiLevel = InstallUIOptions.Default;
        private static ExternalUIHandler externalUI;
        private static InstallLogModes externalUIFilter;
        private static InstallLogModes logModes;
        private static string logFile;
        private static bool logAppend;

        /// <summary>
        /// True once an installation in this process was told to restart the machine (REBOOT=Force).
        /// </summary>
        public static bool RebootRequired { get; private set; }

        public static InstallUIOptions SetInternalUI(InstallUIOptions uiOptions)
        {
            var old = uiLevel;
            uiLevel = uiOptions;
            return old;
        }

        public static ExternalUIHandler SetExternalUI(ExternalUIHandler uiHandler, InstallLogModes messageFilter)
        {
            var old = externalUI;
            externalUI = uiHandler;
            externalUIFilter = messageFilter;
            return old;
        }

        public static void EnableLog(InstallLogModes logModes, string logFile) => EnableLog(logModes, logFile, false, true);

        public static void EnableLog(InstallLogModes logModes, string logFile, bool append, bool flushEveryLine)
        {
            Installer.logModes = logModes;
            Installer.logFile = logModes == InstallLogModes.None ? null : logFile;
            logAppend = append;
        }

        /// <summary>
        /// Installs the package, or removes its product when the command line has REMOVE=ALL.
        /// </summary>
        public static void InstallProduct(string packagePath, string commandLine)
        {
            var log = new List<string> { "=== Logging started: " + DateTime.Now + " ===", "Package: " + packagePath, "Command Line: " + commandLine, "UI level: " + uiLevel };
            try
            {
                var properties = Regex.Matches(commandLine ?? "", "(\\w+)=(\"[^\"]*\"|\\S*)").Cast<Match>()
                    .ToDictionary(m => m.Groups[1].Value.ToUpperInvariant(), m => m.Groups[2].Value.Trim('"'));
                string productCode;
                using (var package = new InstallPackage(packagePath, DatabaseOpenMode.ReadOnly))
                {
                    productCode = package.Property["ProductCode"];
                    if (logModes.HasFlag(InstallLogModes.PropertyDump))
                        log.AddRange(package.Properties.Select(p => "Property(S): " + p.Key + " = " + p.Value));
                    WaitForFilesInUse(package.Files);
                    bool remove = properties.TryGetValue("REMOVE", out var r) && r.Equals("ALL", StringComparison.OrdinalIgnoreCase);
                    if (remove)
                        Remove(productCode);
                    else
                        Register(package, packagePath);
                    log.Add((remove ? "Product removed: " : "Product installed: ") + productCode + " " + package.Property["ProductVersion"]);
                }
                if (properties.TryGetValue("REBOOT", out var reboot) && reboot.Equals("Force", StringComparison.OrdinalIgnoreCase))
                    RebootRequired = true;
                log.Add("=== Logging stopped: installation success (0) ===");
            }
            catch (InstallerException ex)
            {
                log.Add("=== Logging stopped: installation failed (" + ex.ErrorCode + "): " + ex.Message + " ===");
                throw;
            }
            finally
            {
                if (logFile != null)
                {
                    if (logAppend) File.AppendAllLines(logFile, log); else File.WriteAllLines(logFile, log);
                }
            }
        }

        /// <summary>
        /// Running processes named like a file of the package go to the external UI handler until it
        /// answers something other than Retry; Cancel fails the installation with 1602.
        /// </summary>
        private static void WaitForFilesInUse(IEnumerable<string> files)
        {
            var names = new HashSet<string>(files.SelectMany(f => new[] { f, Path.GetFileNameWithoutExtension(f) }), StringComparer.OrdinalIgnoreCase);
            while (externalUI != null && externalUIFilter.HasFlag(InstallLogModes.FilesInUse))
            {
                var running = Process.GetProcesses().Select(NameOf).Where(n => n != null && names.Contains(n)).Distinct().ToList();
                if (running.Count == 0)
                    return;
                var answer = externalUI(InstallMessage.FilesInUse, string.Join("\n", running), MessageButtons.RetryCancel, MessageIcon.Warning, MessageDefaultButton.Button1);
                if (answer == MessageResult.Cancel)
                    throw new InstallerException(1602, "User cancelled installation.");
                if (answer != MessageResult.Retry)
                    return;
            }
        }

        /// <summary>
        /// The process's name, or null when it has ended meanwhile.
        /// </summary>
        private static string NameOf(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static void Register(InstallPackage package, string packagePath)
        {
            string productCode = package.Property["ProductCode"];
            Directory.CreateDirectory(PackageCache);
            string localPackage = Path.Combine(PackageCache, productCode + ".msi");
            if (!string.Equals(Path.GetFullPath(packagePath), localPackage, StringComparison.OrdinalIgnoreCase))
                File.Copy(packagePath, localPackage, true);
            using (var key = Registry.LocalMachine.CreateSubKey(ProductInstallation.UninstallKey + @"\" + productCode))
            {
                key.SetValue("DisplayName", package.Property["ProductName"]);
                key.SetValue("DisplayVersion", package.Property["ProductVersion"]);
                key.SetValue("Publisher", package.Property["Manufacturer"] ?? "");
                key.SetValue("LocalPackage", localPackage);
            }
        }

        internal static void Remove(string productCode)
        {
            var product = new ProductInstallation(productCode);
            if (!product.IsInstalled)
                throw new InstallerException(1605, "This action is only valid for products that are currently installed.");
            string localPackage = product.LocalPackage;
            Registry.LocalMachine.DeleteSubKeyTree(ProductInstallation.UninstallKey + @"\" + productCode, false);
            if (localPackage != null && File.Exists(localPackage))
                File.Delete(localPackage);
        }
    }
}
