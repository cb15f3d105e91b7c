/*
 * Xunit tests run the setup end to end, through Program.Main or an MsiInstallation driven
 * directly, and check the outcome in the registry Uninstall entry for the package's product code
 * and in the installer logs. The constructor resets Program's static state, reads the product code
 * and version from the package, and clears any leftover registration. Dispose clears it again and
 * deletes the temp log. Tests read results through Registered, where null stands for a value or
 * product that is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using Microsoft.Win32;
using Welletec.GARVANEX.DiagnosticService.Setup;
using Xunit;

namespace Welletec.Tests
{
    /// <summary>
    /// The setup as Program joins it with MsiInstallation, over the Windows Installer stand-in:
    /// products are the registry's Uninstall keys. Each test removes the product it registered.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string WindowsUpdateKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate";
        private readonly string productCode;
        private readonly string version;
        private readonly string tempLog;

        public SetupTests()
        {
            // Program keeps these as static fields, so each test resets them to defaults rather
            // than inheriting the uninstall, reboot or exit-code values left by an earlier test.
            Program.Uninstall = false;
            Program.ForceReboot = false;
            Program.ExitCode = 0;
            // This installation object is only used to read ProductCode and ProductVersion from
            // its database, then it is discarded with Delete.
            var setup = new MsiInstallation("SetupTests.msi");
            using (var package = new InstallPackage(setup.Database, DatabaseOpenMode.ReadOnly))
            {
                productCode = package.Property["ProductCode"];
                version = package.Property["ProductVersion"];
            }
            setup.Delete();
            // Installs started from the shipped package write this version-named log in the temp
            // folder, and two tests read or expect it.
            tempLog = Path.Combine(Path.GetTempPath(), "Welletec.CC.Setup_" + version + "_Install.log");
            // Clearing before the test means a registration left by an aborted run cannot turn a
            // fresh install into an upgrade.
            RemoveProduct();
        }

        public void Dispose()
        {
            RemoveProduct();
            File.Delete(tempLog);
        }

        /// <summary>
        /// The null-conditional calls return null when either the product key or the value is
        /// missing.
        /// </summary>
        private string Registered(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey + productCode))
                return key?.GetValue(name)?.ToString();
        }

        /// <summary>
        /// The cached package path is read from the key, so the file must be deleted before the key
        /// tree; passing false keeps DeleteSubKeyTree from throwing when nothing is registered.
        /// </summary>
        private void RemoveProduct()
        {
            string localPackage = Registered("LocalPackage");
            if (localPackage != null)
                File.Delete(localPackage);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + productCode, false);
        }

        [Fact]
        public void FreshInstallRegistersThePackageVersionAndExitsZero()
        {
            Assert.Equal(0, Program.Main(new string[0]));

            Assert.Equal(version, Registered("DisplayVersion"));
            Assert.True(File.Exists(Registered("LocalPackage")));
        }

        [Fact]
        public void SameVersionAgainIsNotApplicable()
        {
            // The first Main call installs the package, so the second analysis sees the same
            // version already present.
            Program.Main(new string[0]);

            var setup = new MsiInstallation("SetupTests.msi");
            setup.Analyze();
            setup.Delete();

            Assert.True(setup.IsInstalled);
            Assert.False(setup.IsApplicable);
        }

        [Fact]
        public void OlderInstalledVersionIsUpgraded()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey + productCode))
            {
                key.SetValue("DisplayName", "Welletec GARVANEX Diagnostic Service");
                key.SetValue("DisplayVersion", "1.0.0.0");
                key.SetValue("LocalPackage", "/nonexistent/old.msi");
            }

            var setup = new MsiInstallation("SetupTests.msi");
            setup.Analyze();
            setup.SilentInstall();
            setup.Delete();

            Assert.True(setup.IsUpgrade);
            Assert.Equal("/nonexistent/old.msi", setup.OldInstallationLocalCache);
            Assert.Equal(0, Program.ExitCode);
            Assert.Equal(version, Registered("DisplayVersion"));
        }

        [Fact]
        public void UninstallRemovesTheProductWithRemoveAll()
        {
            Program.Main(new string[0]);
            // The removal runs on the cached package, so its log is written beside it.
            string log = Path.Combine(Path.GetDirectoryName(Registered("LocalPackage")), "Welletec.CC.Setup_" + version + "_Install.log");

            Assert.Equal(0, Program.Main(new[] { "/uninstall" }));

            Assert.Null(Registered("DisplayName"));
            // The log records the arguments passed to the installer, which is how the test checks
            // the REMOVE=ALL REBOOT=R command line.
            Assert.Contains("Command Line: REMOVE=ALL REBOOT=R", File.ReadAllText(log));
            File.Delete(log);
        }

        [Fact]
        public void UninstallWithNothingInstalledDoesNothing()
        {
            Assert.Equal(0, Program.Main(new[] { "/uninstall" }));

            Assert.Null(Registered("DisplayName"));
            // The absence of a log shows that the installer was never started.
            Assert.False(File.Exists(tempLog));
        }

        [Fact]
        public void PendingRestartGives3010AndInstallsNothing()
        {
            // Cleanup removes only what this test created: just RebootRequired when WindowsUpdate
            // already existed, otherwise the whole WindowsUpdate tree.
            bool hadWindowsUpdate = Registry.LocalMachine.OpenSubKey(WindowsUpdateKey) != null;
            Registry.LocalMachine.CreateSubKey(WindowsUpdateKey + @"\Auto Update\RebootRequired").Close();
            try
            {
                Assert.Equal(3010, Program.Main(new string[0]));
                Assert.Null(Registered("DisplayName"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(hadWindowsUpdate ? WindowsUpdateKey + @"\Auto Update\RebootRequired" : WindowsUpdateKey, false);
            }
        }

        [Fact]
        public void ForceRebootPutsRebootForceInTheArguments()
        {
            Assert.Equal(0, Program.Main(new[] { "/forcereboot" }));

            Assert.Contains("Command Line: REBOOT=Force", File.ReadAllText(tempLog));
        }

        [Fact]
        public void InstallerErrorCodeBecomesTheExitCode()
        {
            // A process named like the file the package installs is a file in use; cancelling
            // there fails the installation with 1602.
            string dir = Path.Combine(Path.GetTempPath(), "SetupTests");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "Welletec.GARVANEX.DiagnosticService.exe");
            // A copy of sleep runs for 60 seconds under the installed executable's name, so the
            // file is in use during the install.
            File.Copy("/bin/sleep", exe, true);
            using (var running = Process.Start(exe, "60"))
            {
                try
                {
                    // Every FilesInUse message is answered with Cancel, which makes the
                    // installation fail with 1602.
                    Installer.SetExternalUI((type, message, buttons, icon, defaultButton) => MessageResult.Cancel, InstallLogModes.FilesInUse);
                    var setup = new MsiInstallation("SetupTests.msi");
                    setup.Analyze();
                    setup.SilentInstall();
                    setup.Delete();

                    Assert.Equal(1602, Program.ExitCode);
                    Assert.Null(Registered("DisplayName"));
                }
                finally
                {
                    // The handler is cleared so later tests are not cancelled, and the process
                    // exits before the folder holding its executable is deleted.
                    Installer.SetExternalUI(null, InstallLogModes.None);
                    running.Kill();
                    running.WaitForExit();
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}
