// Stand-in for the MiniDump dump helpers x64.exe / x86.exe that Welletec.GARVANEX.MiniDump
// unpacks and runs as: <pid> "<dir>". It creates <dir> and writes <dir>/<ProcessName>.exe.<pid>.dmp
// by handing on to gdb's gcore, and prints what it did.
using System;
using System.Diagnostics;
using System.IO;

namespace Welletec.GARVANEX.MiniDumpProc
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <pid> \"<dir>\"");
                return 2;
            }
            int pid = int.Parse(args[0]);
            string name = Process.GetProcessById(pid).ProcessName;
            Directory.CreateDirectory(args[1]);
            // gcore -o PREFIX writes PREFIX.<pid>.
            string prefix = Path.Combine(args[1], name + ".exe");
            string core = prefix + "." + pid;
            string dump = core + ".dmp";
            var start = new ProcessStartInfo("gcore", $"-o \"{prefix}\" {pid}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process gcore = Process.Start(start))
            {
                var errorRead = gcore.StandardError.ReadToEndAsync();
                string output = gcore.StandardOutput.ReadToEnd();
                string error = errorRead.Result;
                gcore.WaitForExit();
                if (gcore.ExitCode != 0 || !File.Exists(core))
                {
                    Console.Error.WriteLine($"gcore failed for {name} ({pid}), exit code {gcore.ExitCode}: {error.Trim()} {output.Trim()}");
                    return 1;
                }
            }
            if (File.Exists(dump)) File.Delete(dump);
            File.Move(core, dump);
            Console.WriteLine($"Dump of {name} ({pid}) written to {dump} ({new FileInfo(dump).Length} bytes)");
            return 0;
        }
    }
}
