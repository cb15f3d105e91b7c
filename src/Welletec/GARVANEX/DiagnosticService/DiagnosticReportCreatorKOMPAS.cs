/*
 * Collects crash material for one process into the base class's TempDir and then packs it into
 * archives in CurrentReportDir. CollectDumps reads the Windows Error Reporting LocalDumps key for
 * the process's executable to find its dump folder. It waits for dumps bearing the process id and
 * copies them into TempDir\Dumps, together with recent dumps from a second roaming temp folder.
 * CollectOtherData and CollectEventLogs fill TempDir\Logs and TempDir\Windows, and CompressReport
 * zips those folders along with the user's product folder. CompressReport therefore expects the
 * collect steps to have run first, and a folder that was never created makes its archive fail and
 * be logged.
 */
namespace Welletec.GARVANEX.DiagnosticService
{
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The product variant is chosen from ProcessName. A name containing kViewer or ksinvisible
    /// selects a suffixed product folder, and any other name selects the base one; CollectDumps and
    /// CompressReport each repeat this choice.
    /// </summary>
    public class DiagnosticReportCreatorKOMPAS : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorKOMPAS(int ProcessId, string ProcessName, string DisplayName) : base(ProcessId, ProcessName, DisplayName)
        {
        }

        /// <summary>
        /// If the LocalDumps subkey for ProcessName + ".exe" is absent, only a warning is logged
        /// and nothing is copied, not even from the second dump folder further down.
        /// </summary>
        public override void CollectDumps()
        {
            // Opened read-only under HKLM in the default registry view; OpenSubKey returns null
            // rather than throwing when the key does not exist.
            Microsoft.Win32.RegistryKey dumpsKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default)
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\"+ this.ProcessName + ".exe",false);
            if (dumpsKey == null)
            {
                DiagnosticServiceSystem.Logger.Warn(@"Ключ ""SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\"+ this.ProcessName + "\".exe\" не обнаружен");
            }
            else
            {              
                DirectoryInfo dumpDir = null;

                // A DumpFolder value overrides the default of
                // CommonApplicationData\WELLETEC\<product>\Dumps.
                Object o = dumpsKey.GetValue("DumpFolder");
                // Only DumpFolder is read, so the key is released here, before any waiting or
                // copying.
                dumpsKey.Dispose();

                if (o != null)
                {
                    dumpDir = new DirectoryInfo(o.ToString());
                }
                else {

                    // Fallback folder name: "kViewer" in ProcessName adds " Viewer", otherwise
                    // "ksinvisible" adds " Invisible". Both tests ignore case and the first match
                    // wins.
                    string productName = "KOMPAS-3D";

                    if (ProcessName.IndexOf("kViewer", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        productName = productName + " Viewer";
                    }
                    else if (ProcessName.IndexOf("ksinvisible", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        productName = productName + " Invisible";
                    }


                    dumpDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", productName, "Dumps"));
                }
                               
                // The pattern needs two dot-separated parts before the id. For ProcessId 42,
                // app.exe.42.dmp matches and app.exe.142.dmp does not. The same pattern is used
                // for waiting and for the enumeration below.
                WaitForDumps(dumpDir, "*.*."+ProcessId.ToString()+".dmp");

                // Created before any dump is found, so the Dumps folder exists for CompressReport
                // even when nothing is copied into it.
                DirectoryInfo destinitionDir = new DirectoryInfo(Path.Combine(this.TempDir.FullName, "Dumps"));
                if (!destinitionDir.Exists) destinitionDir.Create();

                DiagnosticServiceSystem.Logger.Info("Подготовка дампов для процесса " + ProcessId.ToString());

                if (dumpDir.Exists)
                {
                    var dumpsList = dumpDir.EnumerateFiles("*.*."+ProcessId.ToString()+".dmp", SearchOption.TopDirectoryOnly);

                    if (dumpsList.Count() > 0)
                    {
                        foreach (FileInfo f in dumpsList)
                        {
                            // A false result from FileCopy is only logged, and the loop moves on
                            // to the next dump.
                            bool copyResult = FileCopy(f.FullName, Path.Combine(destinitionDir.FullName, f.Name));
                            if (!copyResult) DiagnosticServiceSystem.Logger.Warn("Не удалось получить доступ к файлу " + f.FullName + " в течение 5 минут.");
                        }
                    }
                    else DiagnosticServiceSystem.Logger.Warn($"Файлы дампов для процесса \"{ProcessName}\" (ID:{ProcessId}) не обнаружены");
                }
                else
                {
                    DiagnosticServiceSystem.Logger.Warn("Папка с дампами \""+ dumpDir.FullName + "\" не обнаружена");
                }



                //Частый крэш 3DTransVidia
                 var temp3DtransDir = new DirectoryInfo(Path.Combine(this.UserTempPath.Parent.Parent.FullName, "Roaming", "Capvidia", "3DTransVidia", "temp"));
                if (temp3DtransDir.Exists) {

                    // These names carry no process id, so file age is the only filter applied to
                    // them.
                    var dumpsList = temp3DtransDir.EnumerateFiles("3DTransVidia_*.dmp", SearchOption.TopDirectoryOnly);

                    if (dumpsList.Count() > 0)
                    {
                        foreach (FileInfo f in dumpsList)
                        {
                            //Ищем последние 10 минут
                            if ((DateTime.Now - f.LastWriteTime) <= TimeSpan.FromMinutes(10.0)) {
                                // A file last written 9 minutes ago is copied and one 11 minutes
                                // old is skipped; skipped files are not logged.
                                bool copyResult = FileCopy(f.FullName, Path.Combine(destinitionDir.FullName, f.Name));
                                if (!copyResult) DiagnosticServiceSystem.Logger.Warn("Не удалось получить доступ к файлу " + f.FullName + " в течение 5 минут.");
                            }
                            
                        }
                    }
                    else DiagnosticServiceSystem.Logger.Warn($"Файлы дампов для процесса \"{ProcessName}\" (ID:{ProcessId}) не обнаружены");
                }
                else
                {
                    DiagnosticServiceSystem.Logger.Warn("Папка с дампами \"" + temp3DtransDir.FullName + "\" не обнаружена");
                }

            }
        }

        /// <summary>
        /// Names containing kViewer use the Viewer log folder, and all others, ksinvisible
        /// processes included, use the base product's Logs folder. When that folder is missing
        /// nothing is copied and TempDir\Logs is not created.
        /// </summary>
        public override void CollectOtherData()
        {
            // Подготовка к отправке лог-файлов в процессе
            DirectoryInfo logFilesDir = null;
            if (ProcessName.IndexOf("kViewer",StringComparison.OrdinalIgnoreCase)>=0)
            {
                logFilesDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "KOMPAS-3D Viewer", "Logs"));
            }
            else
            {
                logFilesDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "KOMPAS-3D", "Logs"));
            }

            if (logFilesDir.Exists)
                CopyRecursive(logFilesDir, new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs")));
        }

        /// <summary>
        /// Copies only from the top level of SourceDir: the newest log for ProcessId and every
        /// launch log that matches the pattern below.
        /// </summary>
        private void CopyRecursive(DirectoryInfo SourceDir, DirectoryInfo DestinitionDir)
        {
            if (!DestinitionDir.Exists)
                DestinitionDir.Create();

            // Отбор файлов с правильным ProcessId и самый свежий файл лога

            FileInfo lastLogFile = null;
            // Start point of the search, so only logs written in the last 100 days can be picked.
            // Because the comparison is strict, the first enumerated of two logs with equal times
            // is kept.
            DateTime lastDate = DateTime.Now - TimeSpan.FromDays(100);
            // A digit before the id would make it another process's id, e.g. 1042 for 42.
            foreach (FileInfo log in SourceDir.EnumerateFiles($@"*{ProcessId}.log").Where(l => !System.Text.RegularExpressions.Regex.IsMatch(l.Name, $@"\d{ProcessId}\.log$")))
            {            
                if (log.LastWriteTime > lastDate)
                {
                    lastLogFile = log;
                    lastDate = log.LastWriteTime;
                }
            }

            // Собираем самый свежий файл диагностики
            if (lastLogFile != null)
                File.Copy(lastLogFile.FullName, Path.Combine(DestinitionDir.FullName, lastLogFile.Name));

            // For ksinvisible processes the prefix is empty, so every *launch*.log is copied;
            // otherwise only names starting with ProcessName qualify. This test is case-sensitive.
            // File.Copy here does not overwrite, so an existing file of the same name throws.
            foreach (FileInfo launchReport in SourceDir.EnumerateFiles((ProcessName.IndexOf("ksinvisible") >= 0 ? "" : ProcessName) + "*launch*.log"))
                File.Copy(launchReport.FullName, Path.Combine(DestinitionDir.FullName, launchReport.Name));
        }

       
        /// <summary>
        /// Writes the last hour of the Application and System logs as .evtx files into
        /// TempDir\Windows, plus the local time zone offset, for CompressReport to pack as
        /// Windows.zip.
        /// </summary>
        public override void CollectEventLogs()
        {
            DiagnosticServiceSystem.Logger.Info("Экспорт журналов для процесса " + ProcessId.ToString());

            // Выгружаем журналы для анализа
            var winDestDir = new DirectoryInfo(Path.Combine(TempDir.FullName, @"Windows"));
            if (!winDestDir.Exists) winDestDir.Create();


            // One local EventLogSession serves both exports and is disposed when they finish.
            using (System.Diagnostics.Eventing.Reader.EventLogSession session = new System.Diagnostics.Eventing.Reader.EventLogSession())
            {
                // timediff is in milliseconds, so 60*60*1000 = 3,600,000 keeps the last hour.
                // "&lt;" is "<" escaped for the XML query.
                string query = @"<QueryList><Query Id=""0"" Path=""Application""><Select Path=""Application"">*[System[TimeCreated[timediff(@SystemTime) &lt;= " + (60L * 60L * 1000L).ToString() +  @"]]]</Select></Query></QueryList>";
                session.ExportLog("Application", System.Diagnostics.Eventing.Reader.PathType.LogName, query, Path.Combine(winDestDir.FullName,"Application.evtx"));

                // Same time window as the Application query, applied to the System log.
                query = @"<QueryList><Query Id=""0"" Path=""System""><Select Path=""System"">*[System[TimeCreated[timediff(@SystemTime) &lt;= " + (60L * 60L * 1000L).ToString() + @"]]]</Select></Query></QueryList>";
                session.ExportLog("System", System.Diagnostics.Eventing.Reader.PathType.LogName, query, Path.Combine(winDestDir.FullName, "System.evtx"));

                // BaseUtcOffset is the zone's standard offset with no daylight-saving adjustment.
                // It is written in TimeSpan's default text form, for example 03:00:00 for UTC+3.
                File.WriteAllText(Path.Combine(winDestDir.FullName, "TimeZone.info"), System.TimeZoneInfo.Local.BaseUtcOffset.ToString());
            }

        }
   

        /// <summary>
        /// Calls the base version first and then writes four archives into CurrentReportDir. Each
        /// archive has its own try block, so a failure such as a missing source folder or an
        /// existing archive file is logged and the remaining archives are still attempted.
        /// </summary>
        public override void CompressReport()
        {
            base.CompressReport();

            // Создаем файл журналов Windows 
            try
            {
                // includeBaseDirectory is true, so the entries sit under a top-level Windows
                // folder inside the archive.
                System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, @"Windows"),
                             Path.Combine(CurrentReportDir, "Windows.zip"),
                             System.IO.Compression.CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }

            try
            {
                System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, @"Logs"),
                             Path.Combine(CurrentReportDir, "Logs.zip"),
                             System.IO.Compression.CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }

            // Отправляем папку WELLETEC целиком
            // Ключ SHAFT только не отправляем
            try
            {
                // Same product-name choice as in CollectDumps, here applied to the user's
                // application data folder instead of the common one.
                string productName = "KOMPAS-3D";

                if (ProcessName.IndexOf("kViewer", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    productName = productName + " Viewer";
                }
                else if (ProcessName.IndexOf("ksinvisible", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    productName = productName + " Invisible";
                }

                // The user's Welletec\<product> folder is archived whole, except paths containing
                // "\SHAFT\", compared case-sensitively.
                DiagnosticEventWatcher.CreateFromDirectory(new DirectoryInfo(Path.Combine(UserAppdataPath.FullName, "Welletec", productName)).FullName,
                                                           Path.Combine(CurrentReportDir, "WELLETEC.zip"),
                                                           System.IO.Compression.CompressionLevel.Optimal,
                                                           true, folder => !folder.Contains("\\SHAFT\\"));
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
 
            try
            {
                // Dumps that CollectDumps copied from both sources end up in this single archive.
                System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, @"Dumps"),
                             Path.Combine(CurrentReportDir, "Dumps.zip"),
                             System.IO.Compression.CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }
}
