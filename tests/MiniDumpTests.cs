using System;
using System.Diagnostics;
using System.IO;
using Welletec.GARVANEX.MiniDump;
using Xunit;

namespace Welletec.Tests
{
    // The collectors share one folder (%TEMP%\MiniDumpCollectors): tests that construct
    // GARVANEXMiniDump must not run in parallel, so they share this collection.
    [Collection("MiniDumpCollectors")]
    public class MiniDumpTests
    {
        // Runs /bin/sleep under a product's process name, as root.
        private static Process StartProduct(string dir, string name)
        {
            string exe = Path.Combine(dir, name);
            // A copy of /bin/sleep so the process name matches a product, which is how
            // GARVANEXMiniDump finds it.
            File.Copy("/bin/sleep", exe);
            return Process.Start(new ProcessStartInfo(exe, "300") { UseShellExecute = false });
        }

        [Fact]
        public void RunCollectors_DumpsRunningProductProcesses_AndLoodsmanGetsDebugData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "MiniDumpTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Process kompas = StartProduct(dir, "KOMPAS");
            Process loodsman = StartProduct(dir, "Loodsman");
            // A shared Configurator.exe belongs to the product its command line names.
            File.Copy("/bin/sh", Path.Combine(dir, "Configurator"));
            // The sh loop is named Configurator, and its command line names Vertical, the product
            // it should be assigned to.
            Process configurator = Process.Start(new ProcessStartInfo(Path.Combine(dir, "Configurator"), "-c \"while sleep 1; do :; done\" Vertical") { UseShellExecute = false });
            try
            {
                // Gives the started processes time to exec before they are listed.
                System.Threading.Thread.Sleep(300);
                var miniDump = new GARVANEXMiniDump { MinidumpPath = dir };
                Assert.Contains(miniDump.ProcessesInfo, p => (int)p[0] == kompas.Id && (string)p[1] == "KOMPAS");
                Assert.Contains(miniDump.ProcessesInfo, p => (int)p[0] == loodsman.Id && (string)p[1] == "Loodsman");
                Assert.Contains(miniDump.ProcessesInfo, p => (int)p[0] == configurator.Id && (string)p[1] == "Configurator");

                miniDump.RunCollectors();

                string dumps = Path.Combine(dir, "MiniDumps");
                Assert.True(new FileInfo(Path.Combine(dumps, $"KOMPAS.exe.{kompas.Id}.dmp")).Length > 0, string.Join("\n", miniDump.OutputMessages));
                Assert.True(new FileInfo(Path.Combine(dumps, $"Loodsman.exe.{loodsman.Id}.dmp")).Length > 0, string.Join("\n", miniDump.OutputMessages));
                Assert.True(new FileInfo(Path.Combine(dumps, $"Loodsman.exe.{loodsman.Id}.txt")).Length > 0, string.Join("\n", miniDump.OutputMessages));
                // Only LOODSMAN processes get the AeDebug4D text file, so KOMPAS must have none.
                Assert.False(File.Exists(Path.Combine(dumps, $"KOMPAS.exe.{kompas.Id}.txt")));

                miniDump.Dispose();
                // Dispose must remove the shared collectors folder that the other tests in this
                // collection also use.
                Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "MiniDumpCollectors")));
            }
            finally
            {
                kompas.Kill();
                loodsman.Kill();
                configurator.Kill();
                kompas.WaitForExit();
                loodsman.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
