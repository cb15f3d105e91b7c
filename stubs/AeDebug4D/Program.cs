// Stand-in for AeDebug4D.exe, the dump analyser that Welletec.GARVANEX.MiniDump runs for
// LOODSMAN processes as: -r <pid> "<dmp>" "<txt>". It writes into <txt> what can be read
// cheaply about that dump: its size and time, the process, `file`'s verdict and gdb's backtrace.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AeDebug4D
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 4 || args[0] != "-r")
            {
                Console.Error.WriteLine("usage: -r <pid> \"<dmp>\" \"<txt>\"");
                return 2;
            }
            string pid = args[1], dump = args[2], text = args[3];
            var dumpFile = new FileInfo(dump);
            if (!dumpFile.Exists)
            {
                Console.Error.WriteLine($"No dump {dump}");
                return 1;
            }
            string exe = $"/proc/{pid}/exe";
            var report = new StringBuilder();
            report.AppendLine($"Dump: {dumpFile.FullName}");
            report.AppendLine($"Size: {dumpFile.Length} bytes, written {dumpFile.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine($"Process id: {pid}");
            report.AppendLine($"File: {Run("file", $"-b \"{dump}\"").Trim()}");
            report.AppendLine("Backtrace:");
            report.Append(Run("gdb", $"-batch -nx -ex bt {(File.Exists(exe) ? $"\"{exe}\"" : "")} \"{dump}\""));
            File.WriteAllText(text, report.ToString());
            Console.WriteLine($"Debug data of {pid} written to {text}");
            return 0;
        }

        private static string Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                var errorRead = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                errorRead.Wait();
                process.WaitForExit();
                return output;
            }
        }
    }
}
