/*
 * Copies the embedded MSI package to the temp folder, compares it with the installed product, and
 * then installs, upgrades or removes it silently through Windows Installer. The constructor writes
 * the file first. Analyze then fills the fields, and SilentInstall reads them together with
 * Program.Uninstall and Program.ForceReboot, leaving its outcome in Program.ExitCode.
 * GetRestartPending gates the work: if a reboot or another installer is pending, exit code 3010 is
 * returned and nothing is installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using Microsoft.Win32;

namespace Welletec.GARVANEX.DiagnosticService.Setup
{
    /// <summary>
    ///  Класс, инкапсулюрощий логику работы установщика
    /// </summary>
    internal class MsiInstallation
    {
        internal bool IsUpgrade;
        internal bool IsInstalled;
        internal string Arguments = "";
        /// <summary>
        /// Cleared only when the installed version equals the package version.
        /// </summary>
        internal bool IsApplicable = true;
        internal string ProductVersion = "";
        internal string ProductCode = "";
        internal string Database = "";
        /// <summary>
        /// Path of the installed product's cached package, filled only when Analyze finds an older
        /// installed version.
        /// </summary>
        internal string OldInstallationLocalCache = "";

        /// <summary>
        /// Создает новый экземпляр <see cref="MsiInstallation"/> с указанной MSI базой данных
        /// </summary>
        /// <param name="MsiName"> Имя файла MSI базы данных во временной папке </param>
        internal MsiInstallation(string MsiName)
        {
            Database = Path.Combine(Path.GetTempPath(), MsiName);
            File.WriteAllBytes(Database, Properties.Resources.MSI);
        }

        /// <summary>
        /// Выполняет анализ информации о базе данных.
        /// </summary>
        internal void Analyze()
        {
            // gets information about the package     
            using (InstallPackage installPackage = new InstallPackage(Database, DatabaseOpenMode.ReadOnly))
            {
                // Throws if the ProductVersion property is missing or is not a dotted numeric
                // version.
                System.Version packageVersion = new System.Version(installPackage.Property["ProductVersion"]);
                ProductVersion = packageVersion.ToString();

                // check if the application is already installed
                ProductInstallation productInstallation = new ProductInstallation(installPackage.Property["ProductCode"]);
                if (productInstallation.IsInstalled)
                {
                    // there will be an old installation on the system already
                    IsInstalled = true;
                    ProductCode = productInstallation.ProductCode;

                    if (Program.Uninstall)
                    {
                        IsApplicable = true;
                        // we need to use the original database for uninstalling              
                        Database = productInstallation.LocalPackage;
                        // The trailing space separates this from the REBOOT property appended
                        // below, giving for example "REMOVE=ALL REBOOT=R".
                        Arguments = "REMOVE=ALL ";
                    }
                    else if (productInstallation.ProductVersion.Equals(packageVersion) && !Program.Uninstall)
                    {
                        // No branch matches an installed version newer than the package, so
                        // IsApplicable stays true and IsUpgrade stays false.
                        IsApplicable = false;
                    }
                    else if (productInstallation.ProductVersion < packageVersion && !Program.Uninstall)
                    {
                        OldInstallationLocalCache = productInstallation.LocalPackage;
                        IsUpgrade = true;
                    }
                }

                if (Program.ForceReboot)
                {
                    // REBOOT=Force makes Windows Installer restart afterwards, and REBOOT=R
                    // suppresses restarts. Because Arguments is appended to, each further Analyze
                    // call adds another REBOOT property.
                    Arguments += "REBOOT=Force";
                }
                else
                {
                    Arguments += "REBOOT=R";
                }
            }
        }

        /// <summary>
        /// Removes two fixed products with msiexec /x, one after the other, quietly and without a
        /// window. It waits at most 120000 ms (two minutes) for each, does not read their exit
        /// codes, and returns 0 in every case.
        /// </summary>
        internal int UninstallOldVersion()
        {
            using (var p = new Process())
            {
                p.StartInfo.FileName = "msiexec.exe";
                p.StartInfo.Arguments = "/x {A0B9A7C0-47CC-4C0A-B29A-1ADE66175DC0} REBOOT=R /qn";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit(120000);
            }

            using (var p = new Process())
            {
                p.StartInfo.FileName = "msiexec.exe";
                p.StartInfo.Arguments = "/x {FC583EB2-FFB0-4A8F-B9F5-0E9BF3546DD3} REBOOT=R /qn";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit(120000);
            }

            return 0;
        }

        /// <summary>
        /// Выполняет установку или удаление в автоматическом режиме (без пользовательского интерфейса).
        /// </summary>
        internal void SilentInstall()
        {
            // Uninstalling a product that is not installed does nothing and leaves
            // Program.ExitCode unchanged.
            if (!IsInstalled && Program.Uninstall)
            {
                return;
            }
            if (GetRestartPending() != PendingRestartSource.NoRestart)
            {
                // 3010 is the Windows Installer code for success that still needs a restart.
                Program.ExitCode = 3010;
                return;
            }
            Program.ExitCode = UninstallOldVersion();
            if (Program.ExitCode != 0 && GetRestartPending() != PendingRestartSource.NoRestart)
            {
                Program.ExitCode = 3010;
                return;
            }
            try
            {
                Installer.SetInternalUI(InstallUIOptions.Silent);
                Installer.EnableLog(InstallLogModes.Verbose | InstallLogModes.PropertyDump, Path.Combine(Path.GetDirectoryName(Database), "Welletec.CC.Setup_" + ProductVersion + "_Install.log"), false, false);
                Installer.InstallProduct(Database, Arguments);
                Installer.EnableLog(InstallLogModes.None, null);       
                Installer.SetInternalUI(InstallUIOptions.Default);
            }
            catch (InstallerException ex)
            {
                // The Windows Installer error code becomes the run's exit code. Exceptions of
                // other types are not caught here.
                Program.ExitCode = ex.ErrorCode;
            }
        }

        /// <summary>
        /// Проверяет, ожидается ли перезагрузка системы или выполнение другой установки.
        /// </summary>
        /// <returns>
        /// Источник ожидаемой перезагрузки, считанный из реестра;
        /// <see cref="PendingRestartSource.NoRestart"/> - перезагрузка не требуется.
        /// </returns>
        public static PendingRestartSource GetRestartPending()
        {
            // The checks run in this order and the first hit wins: Windows Update reboot flag,
            // pending computer rename, component servicing reboot flag, another running installer,
            // and finally a reboot flagged by Windows Installer. Any exception outside the mutex
            // check, such as a missing key, ends in NoRestart.
            try
            {
                RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using (RegistryKey wuKey = hklm.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired", false))
                if (wuKey != null)
                {
                    return PendingRestartSource.WindowsUpdate;
                }

                hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using (RegistryKey computerName = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName", false))
                using (RegistryKey activeName = hklm.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ActiveComputerName", false))
                if (!computerName.GetValue("ComputerName", "").ToString().Equals(activeName.GetValue("ComputerName", "").ToString()))
                {
                    return PendingRestartSource.RenameComputer;
                }

                using (var cbsKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending", false))
                if (cbsKey != null)
                {
                    return PendingRestartSource.ComponentBasedServicing;
                }
                try
                {
                    // The Global\_MSIExecute mutex exists while another Windows Installer
                    // execution runs; OpenExisting throws when it is absent, and that exception is
                    // ignored. A mutex of another account that may not be opened still exists.
                    using (var mtx = System.Threading.Mutex.OpenExisting("Global\\_MSIExecute"))
                    {
                        return PendingRestartSource.WindowsInstallerAnotherPocess;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    return PendingRestartSource.WindowsInstallerAnotherPocess;
                }
                catch
                {
                }

                if (Installer.RebootRequired)
                {
                    return PendingRestartSource.WindowsInstallerRebootRequired;
                }
            }
            catch
            {
            }

            return PendingRestartSource.NoRestart;
        }

        internal void Delete()
        {
            // Deletes the file that Database names at the moment of the call. This is the temp
            // copy, unless Analyze has run in uninstall mode, in which case it is the cached
            // package path.
            File.Delete(Database);
        }
    }
}
