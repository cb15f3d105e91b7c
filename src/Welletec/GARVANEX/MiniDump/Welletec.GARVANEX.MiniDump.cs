/*
 * Collects memory dumps of running processes whose names appear in a fixed table of product
 * groups. The constructor first writes two embedded collector executables into a shared temp
 * folder, throwing if that fails. It then scans every process, matches its name against the table,
 * and files each match into a 64-bit or 32-bit list. RunCollectors runs the collector of matching
 * bitness for each listed process, writing into the MiniDumps subfolder of MinidumpPath, so that
 * path should be set first. Dispose deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace Welletec.GARVANEX.MiniDump
{
    public class GARVANEXMiniDump : IDisposable
    {
        /// <summary>
        /// Each entry is a label followed by an array of process names without extension. Matching
        /// is exact and case-sensitive, and the label is never read: processes are tagged with the
        /// first name in the array instead.
        /// </summary>
        public static object[] WelletecProcesses = new object[]
        {
            new object[] { "KOMPAS-3D", new string[] { "KOMPAS", "kHome", "kStudy","kPro","kSPDS", "ksinvisible", "kViewer" } },
            new object[] { "LOODSMAN", new string[] { "Loodsman", "LoodsmanAgent", "ConfiguratorL", "LWFDesign", "WinImport", "ImportDesigner", "AppServerLoadBalancer", "AppServerLoadTracker", "Welletec.Plm.AppServer", "Welletec.Plm.AppServerNativeHost", "LoodsmanMailService", "LWFAuditSvc" } },
            new object[] { "POLYNOM", new string[] { "Polynom", "ReferencesEditor", "DataImport", "Administrator", "PartLib", "PolynomApiService" } },
            new object[] { "VERTICAL", new string[] { "Vertical", "ConfiguratorV", "MigrationAssistant", "BuildReport", "ReportManager", "Reports" } },
            new object[] { "MODNORM", new string[] { "ModNorm", "CalcEditor" } },
            new object[] { "WORKNORM", new string[] { "WorkNorm", "NormConfig" } },
            new object[] { "CUTTINGRATES", new string[] { "CuttingRates" } },
            new object[] { "CUTTINGMODES", new string[] { "CuttingModes", "ConfiguratorCM" } },
            new object[] { "WELDINGCONFIG", new string[] { "WeldingConfig" } },
            new object[] { "PROFILE", new string[] { "ProfilesEditor" } },
            new object[] { "MIS", new string[] { "MEditor" } }
        };
        /// <summary>
        /// Each element is {tag, process id, process name, product name and version}; RunCollectors
        /// passes only the first three.
        /// </summary>
        private List<String[]> X86Process = new List<String[]>() { };
        private List<String[]> X64Process = new List<String[]>() { };

        /// <summary>
        /// The folder path is fixed, so all instances write and delete the same folder.
        /// </summary>
        private DirectoryInfo TempCollectorsDir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "MiniDumpCollectors"));

        /// <summary>
        /// Gets two entries, standard output then standard error, for each tool launched.
        /// </summary>
        public List<String> OutputMessages = new List<string>();
        public List<object[]> ProcessesInfo = new List<object[]>();
        /// <summary>
        /// With the empty default, Path.Combine yields a relative "MiniDumps" folder under the
        /// working directory.
        /// </summary>
        public string MinidumpPath = "";
        public GARVANEXMiniDump()
        {
            if (UnpackCollectors())
            {
                Process[] processes = Process.GetProcesses();
                // The using block disposes each Process when its iteration ends, including
                // iterations left by continue.
                foreach (Process process in processes) using (process)
                {
                    string ProcessName; try { ProcessName = process.ProcessName; } catch (InvalidOperationException) { continue; } // Mono reads the name late: skip a process gone since GetProcesses

                    string ApplicationName = "";
                    try
                    {
                        // MainModule can throw for protected or other-bitness processes; the catch
                        // then falls back to the bare process name.
                        FileVersionInfo fileInfo = process.MainModule?.FileVersionInfo;
                        if (fileInfo != null)
                        {
                            ApplicationName = fileInfo.ProductName + " " + fileInfo.ProductVersion;
                        }
                    }
                    catch (Exception)
                    {
                        ApplicationName = ProcessName;
                    }


                    // A plain "Configurator" matches no table entry, so its command line picks
                    // ConfiguratorL, ConfiguratorV or ConfiguratorCM. Loodsman is tested first, so
                    // a line naming both Loodsman and Vertical gives ConfiguratorL. On any failure
                    // the name stays Configurator and the process is not collected.
                    if (process.ProcessName.Equals("Configurator"))
                    {
                        try
                        {
                            using (ManagementObjectSearcher search = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                            {
                                using (ManagementObjectCollection searchCollection = search.Get())
                                {
                                    var commandLine = searchCollection.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
                                    if (commandLine.Contains("Loodsman")) ProcessName = "ConfiguratorL";
                                    else
                                    if (commandLine.Contains("Vertical")) ProcessName = "ConfiguratorV";
                                    else
                                    if (commandLine.Contains("CuttingModes")) ProcessName = "ConfiguratorCM";
                                }
                            }
                        }
                        catch
                        {

                        }
                    }

                    foreach (object[] Processes in WelletecProcesses)
                    {
                        // The tag is the group's first process name, for example "KOMPAS" rather
                        // than "KOMPAS-3D".
                        string Autor = ((object[])Processes[1])[0].ToString();
                        foreach (var GroupProcessName in (String[])Processes[1])
                        {
                            if (ProcessName.Equals(GroupProcessName))
                            {
                                // The lists store process.ProcessName, not the renamed value, so a
                                // matched Configurator is still dumped and named as
                                // "Configurator".
                                if (!IsWin64Emulator(process)) X64Process.Add(new string[] { Autor, process.Id.ToString(), process.ProcessName, ApplicationName });
                                else X86Process.Add(new string[] { Autor, process.Id.ToString(), process.ProcessName, ApplicationName });
                                ProcessesInfo.Add(new object[] { process.Id, process.ProcessName, ApplicationName });
                            }
                        }
                    }
                }
            }
            else
            {
                throw new Exception("Ошибка распаковки сборщиков дампов");
            }
        }

        /// <summary>
        /// Returns true for a 32-bit process on a 64-bit OS, and true for every process on a 32-bit
        /// OS. It returns false for native 64-bit processes, and also when the OS is older than
        /// version 5.1, where IsWow64Process is not called.
        /// </summary>
        private bool IsWin64Emulator(System.Diagnostics.Process process)
        {
            bool isWin64 = false;
            if (Environment.Is64BitOperatingSystem)
            {
                if ((Environment.OSVersion.Version.Major > 5)
                    || ((Environment.OSVersion.Version.Major == 5) && (Environment.OSVersion.Version.Minor >= 1)))
                {
                    NativeMethods.IsWow64Process(process.Handle, out isWin64);
                }
            }
            else return true;
            return isWin64;
        }




        /// <summary>
        /// Collectors run one at a time, all 64-bit processes first; each call blocks until its
        /// tools finish.
        /// </summary>
        public void RunCollectors()
        {
            //процессы 64 бит
            X64Process.ForEach(p =>
            {
                RunCollector(p[0], p[1], p[2], true);
            });

            //процессы 32 бит
            X86Process.ForEach(p =>
            {
                RunCollector(p[0], p[1], p[2], false);
            });
        }
        private void RunCollector(string Autor, string ProcessID, string ProcessName, bool IsX64Process)
        {
            //запускаем сборщик
            using (Process ToDump = new Process())
            {
                ToDump.StartInfo.FileName = Path.Combine(TempCollectorsDir.FullName, IsX64Process ? "x64.exe" : "x86.exe");
                // Arguments are the process id and the quoted output folder.
                ToDump.StartInfo.Arguments = ProcessID + " \"" + Path.Combine(MinidumpPath, "MiniDumps") + "\"";
                ToDump.StartInfo.UseShellExecute = false;
                ToDump.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ToDump.StartInfo.RedirectStandardOutput = true;
                ToDump.StartInfo.RedirectStandardError = true;
                ToDump.Start();
                // Standard output is read to its end before standard error, so this blocks until
                // the collector closes its output. The 30-second WaitForExit applies only after
                // both streams have been read.
                OutputMessages.Add(ToDump.StandardOutput.ReadToEnd());
                OutputMessages.Add(ToDump.StandardError.ReadToEnd());
                ToDump.WaitForExit(30000);
            }

            //если собираем лоцман, то запускаем сборщик отладочных данных
            if (Autor.Equals("LOODSMAN", StringComparison.InvariantCultureIgnoreCase))
            {
                using (Process ProcessDbgData = new Process())
                {
                    // These paths assume the collector names its dump "<name>.exe.<pid>.dmp" in
                    // the same folder. The text file is passed to AeDebug4D.exe as its second
                    // path.
                    string minidump = Path.Combine(MinidumpPath, "MiniDumps", $"{ProcessName}.exe.{ProcessID}.dmp");
                    string dbgdata = Path.Combine(MinidumpPath, "MiniDumps", $"{ProcessName}.exe.{ProcessID}.txt");
                    // Not taken from the collector folder; with UseShellExecute off, the OS
                    // executable search locates it.
                    ProcessDbgData.StartInfo.FileName = "AeDebug4D.exe";
                    ProcessDbgData.StartInfo.Arguments = $"-r {ProcessID} \"{minidump}\" \"{dbgdata}\"";
                    ProcessDbgData.StartInfo.UseShellExecute = false;
                    ProcessDbgData.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    ProcessDbgData.StartInfo.RedirectStandardOutput = true;
                    ProcessDbgData.StartInfo.RedirectStandardError = true;
                    ProcessDbgData.Start();
                    OutputMessages.Add(ProcessDbgData.StandardOutput.ReadToEnd());
                    OutputMessages.Add(ProcessDbgData.StandardError.ReadToEnd());
                    ProcessDbgData.WaitForExit(30000);
                }
            }
        }
        /// <summary>
        /// Files are overwritten on every construction. Any exception is swallowed, and the
        /// resulting false makes the constructor throw.
        /// </summary>
        private bool UnpackCollectors()
        {
            try
            {
                if (!TempCollectorsDir.Exists) TempCollectorsDir.Create();
                File.WriteAllBytes(Path.Combine(TempCollectorsDir.FullName, "x64.exe"), Properties.Resources.Welletec_GARVANEX_MiniDumpProcX64);
                File.WriteAllBytes(Path.Combine(TempCollectorsDir.FullName, "x86.exe"), Properties.Resources.Welletec_GARVANEX_MiniDumpProcX86);
                return true;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Recursive, so any dumps or files placed in the temp folder are removed too.
        /// </summary>
        private void DeleteCollectors() => TempCollectorsDir.Delete(true);



        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the disposing path deletes the collectors; the other path just marks the object
        /// disposed, and repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DeleteCollectors();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
