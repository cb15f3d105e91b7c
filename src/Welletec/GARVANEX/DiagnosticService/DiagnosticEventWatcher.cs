/*
 * Event log entries arrive on a thread outside the actor; OnEntryWritten turns them into
 * CreateReport messages to itself, and each one starts a creator child named by ReportId. A
 * CollectMinidumps request runs GARVANEXMiniDump into a fresh temp folder, asks the plug-in for SD
 * info and starts one creator per running process, all writing into that folder. PendingRequests
 * counts those creators down on each CreatorComplited; the last one triggers packing into
 * CommonReports and a SendNotificationData to the notification side. Settings and autostart
 * requests are written straight to the registry. PendingRequests is only read and written inside
 * message handlers, so it is never touched by two threads at once.
 */
namespace Welletec.GARVANEX.DiagnosticService
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using Akka.Actor;
    using Microsoft.Win32;
    using Welletec.GARVANEX.DiagnosticService.Common;
    using Welletec.GARVANEX.MiniDump;

    /// <summary>
    /// Watches the Application event log for crashes and hangs of the product processes and starts
    /// one report creator per process; also serves the agent's requests (report on request,
    /// settings, autostart) and the plug-in's SD info feedback.
    /// </summary>
    public class DiagnosticEventWatcher : ReceiveActor
    {
        /// <summary>
        /// Address of the dispatcher inside the NotificationSystem that the agent or the plug-in
        /// hosts on localhost:7084, the port set in NotificationSystemConfig. Messages sent through
        /// ActorSelection to it are dropped as dead letters when neither process is running.
        /// </summary>
        public const string NotificationDispather = "akka.tcp://NotificationSystem@localhost:7084/user/NotificationSupervisor/NotificationDispather";

        /// <summary>
        /// Opened in PreStart and disposed in PostStop.
        /// </summary>
        private EventLog ApplicationLog;

        /// <summary>
        /// Reports on request still being collected: the temp folder and how many creators are
        /// still writing into it.
        /// </summary>
        private readonly Dictionary<string, int> PendingRequests = new Dictionary<string, int>();

        /// <summary>
        /// Recomputed on each access; callers create the folder before writing into it.
        /// </summary>
        private DirectoryInfo CommonReportsDir => new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports", "CommonReports"));

        public DiagnosticEventWatcher()
        {
            Receive<CreateReport>(cr =>
            {
                // The creator is named by ReportId, so a second event for a process whose report is
                // still being built finds it and is ignored.
                if (!Context.Child(cr.ReportId).IsNobody())
                {
                    DiagnosticServiceSystem.Logger.Info($"Отчет для процесса {cr.ProcessName} (ID:{cr.ProcessId}) уже создается");
                    return;
                }
                DiagnosticServiceSystem.Logger.Info($"Сбой приложения {cr.DisplayName}: {cr.ProcessName} (ID:{cr.ProcessId})");
                // The child is started with a fresh Go that carries no temp folder, unlike the
                // children of the on-request path.
                Context.ActorOf(CreatorProps(cr), cr.ReportId).Tell(new Go());
            });

            Receive<CollectMinidumps>(cm =>
            {
                DiagnosticServiceSystem.Logger.Info("Сбор отчета по требованию");
                using (var miniDump = new GARVANEXMiniDump())
                {
                    // With no product process running, no temp folder is made and IsServiceDone =
                    // true tells the notification side that the work has ended.
                    if (miniDump.ProcessesInfo.Count == 0)
                    {
                        DiagnosticServiceSystem.Logger.Info("Приложения для сбора отчета не запущены");
                        Context.System.ActorSelection(NotificationDispather).Tell(new ShowBalloonMessage
                        {
                            Header = "Сбор отчета",
                            Message = "Приложения для сбора отчета не запущены",
                            Icon = 1,
                            IsServiceDone = true
                        });
                        return;
                    }
                    // A random name under the temp folder keeps concurrent requests apart; its
                    // FullName is also the key in PendingRequests.
                    var tempDir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                    tempDir.Create();
                    miniDump.MinidumpPath = tempDir.FullName;
                    miniDump.RunCollectors();
                    miniDump.OutputMessages.Where(m => !String.IsNullOrWhiteSpace(m)).ToList().ForEach(m => DiagnosticServiceSystem.Logger.Info(m));

                    // The plug-in answers later with SDInfoFeedback, whose file is copied straight
                    // into CommonReports, not into this request's temp folder.
                    Context.System.ActorSelection(NotificationDispather + "/NotificationSDInfoCollector").Tell(new CollectSDInfo());

                    // One count per creator started below. Because this handler finishes before
                    // any CreatorComplited is processed, the entry always exists by the time the
                    // replies arrive.
                    PendingRequests[tempDir.FullName] = miniDump.ProcessesInfo.Count;
                    bool isOnce = true;
                    // Only the first creator gets IsOnce = true; every creator gets the same
                    // TempDirName.
                    foreach (object[] process in miniDump.ProcessesInfo)
                    {
                        string processName = process[1].ToString();
                        // process[0] is the pid and process[1] the name. These children are
                        // unnamed, so the ReportId check in the CreateReport handler does not see
                        // them. A name outside every group gives a null DisplayName, which
                        // CreatorProps maps to the base creator.
                        Context.ActorOf(CreatorProps(new CreateReport((int)process[0], processName, GroupOf(processName))))
                            .Tell(new Go { IsUponRequest = true, IsOnce = isOnce, TempDirName = tempDir.FullName });
                        isOnce = false;
                    }
                }
            });

            Receive<CreatorComplited>(cc =>
            {
                // Folders not in the dictionary, such as crash reports, are ignored without
                // decrementing. With a count of 3, the first two completions leave 2 and then 1
                // and return, and the third reaches 0 and falls through. The key must match the
                // temp folder's FullName exactly.
                if (!PendingRequests.ContainsKey(cc.ReportDir.FullName) || --PendingRequests[cc.ReportDir.FullName] > 0) return;
                // Removed before packing, so a failed pack is neither retried nor left behind as
                // an entry. Only the last creator's UserAppdataPath is used.
                PendingRequests.Remove(cc.ReportDir.FullName);
                try
                {
                    PackRequestReport(cc.ReportDir, cc.UserAppdataPath);
                }
                catch (Exception ex)
                {
                    // Steps after the failing one are skipped, which can include deleting the temp
                    // folder and notifying the user.
                    DiagnosticServiceSystem.Logger.Error("Ошибка создания архива диагностики: " + ex.Message + "\r\n" + ex.StackTrace);
                }
            });

            Receive<SendReportData>(srd =>
            {
                // CreateSubKey creates the key when it is absent. A null ReportPath is stored as
                // an empty string, so ReportFolder reads "" rather than a missing value.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0\DiagnosticSettings"))
                {
                    key.SetValue("DestinationType", srd.ServerType, RegistryValueKind.DWord);
                    key.SetValue("ReportsPath", srd.ReportPath ?? "", RegistryValueKind.String);
                }
                // ServerType values other than 0 and 1 print as plain numbers.
                DiagnosticServiceSystem.Logger.Info($"Настройки отправки отчетов сохранены: {(ServerDestinationType)srd.ServerType} {srd.ReportPath}");
            });

            Receive<AutostartData>(ad =>
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // The HKLM Run value starts the agent at logon for every user. DeleteValue
                    // with false does not throw when the value is already absent.
                    if (ad.Autostart)
                        key.SetValue("Welletec.GARVANEX.AgentNotification", ad.AutostartModule, RegistryValueKind.String);
                    else
                        key.DeleteValue("Welletec.GARVANEX.AgentNotification", false);
                }
                DiagnosticServiceSystem.Logger.Info($"Автозапуск агента: {ad.Autostart} {ad.AutostartModule}");
            });

            Receive<SDInfoFeedback>(sdf =>
            {
                // Either field, both, or neither may be set, and each is handled on its own.
                // Overwrite is on, so a file with the same name replaces the earlier copy.
                if (sdf.SDTempPath != null)
                {
                    CommonReportsDir.Create();
                    File.Copy(sdf.SDTempPath, Path.Combine(CommonReportsDir.FullName, Path.GetFileName(sdf.SDTempPath)), true);
                    DiagnosticServiceSystem.Logger.Info("Получен отчет SD_Info: " + sdf.SDTempPath);
                }
                if (sdf.SDExceptionMessage != null)
                    DiagnosticServiceSystem.Logger.Error("Ошибка сбора отчета SD_Info: " + sdf.SDExceptionMessage);
            });

            Receive<IsSDInfoComplete>(sic => DiagnosticServiceSystem.Logger.Info("Экспорт SDInfo завершен: " + sic.IsComplete));
        }

        protected override void PreStart()
        {
            // Self is captured here because EntryWritten fires on another thread, where Self and
            // Context are not valid; Tell on the captured reference can be used from any thread.
            var self = Self;
            ApplicationLog = new EventLog("Application");
            ApplicationLog.EntryWritten += (sender, e) => OnEntryWritten(e.Entry, self);
            // Without this, EntryWritten never fires.
            ApplicationLog.EnableRaisingEvents = true;
        }

        protected override void PostStop()
        {
            // Events are turned off before disposal so that no further entries call into the
            // stopped actor.
            ApplicationLog.EnableRaisingEvents = false;
            ApplicationLog.Dispose();
        }

        /// <summary>
        /// Application Error names the faulting exe in ReplacementStrings[0] and its process id in
        /// hex in [8]; Application Hang has the id in [2].
        /// </summary>
        private static void OnEntryWritten(EventLogEntry entry, IActorRef self)
        {
            try
            {
                // Entries from any other source map to -1 and are ignored, as are entries with too
                // few replacement strings.
                int pidIndex = entry.Source == "Application Error" ? 8 : entry.Source == "Application Hang" ? 2 : -1;
                if (pidIndex < 0 || entry.ReplacementStrings.Length <= pidIndex) return;
                // The extension is dropped: "app.exe" becomes "app", the form that the
                // GARVANEXMiniDump groups are matched against.
                string processName = Path.GetFileNameWithoutExtension(entry.ReplacementStrings[0]);
                string displayName = GroupOf(processName);
                if (displayName == null) return;
                // The pid is parsed as hex: "1a2c" becomes 6700. Malformed text throws and is
                // logged below.
                self.Tell(new CreateReport(Convert.ToInt32(entry.ReplacementStrings[pidIndex], 16), processName, displayName));
            }
            catch (Exception ex)
            {
                // Catches everything so that no exception escapes onto the event log's thread.
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The label of the GARVANEXMiniDump group that lists the process, or null.
        /// </summary>
        private static string GroupOf(string processName) =>
            GARVANEXMiniDump.WelletecProcesses.Cast<object[]>().FirstOrDefault(g => ((string[])g[1]).Contains(processName))?[0].ToString();

        /// <summary>
        /// CUTTINGRATES, CUTTINGMODES and WELDINGCONFIG share one creator type. Any other label,
        /// including null, gets the base creator.
        /// </summary>
        private static Props CreatorProps(CreateReport cr)
        {
            switch (cr.DisplayName)
            {
                case "KOMPAS-3D": return Props.Create(() => new DiagnosticReportCreatorKOMPAS(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "LOODSMAN": return Props.Create(() => new DiagnosticReportCreatorLoodsman(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "POLYNOM": return Props.Create(() => new DiagnosticReportCreatorPolinom(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "VERTICAL": return Props.Create(() => new DiagnosticReportCreatorVertical(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "MODNORM": return Props.Create(() => new DiagnosticReportCreatorModNorm(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "WORKNORM": return Props.Create(() => new DiagnosticReportCreatorWorkNorm(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "CUTTINGRATES":
                case "CUTTINGMODES":
                case "WELDINGCONFIG": return Props.Create(() => new DiagnosticReportCreatorCuttingRates(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "PROFILE": return Props.Create(() => new DiagnosticReportCreatorProfile(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                case "MIS": return Props.Create(() => new DiagnosticReportCreatorEdizm(cr.ProcessId, cr.ProcessName, cr.DisplayName));
                default: return Props.Create(() => new DiagnosticReportCreatorBase(cr.ProcessId, cr.ProcessName, cr.DisplayName));
            }
        }

        /// <summary>
        /// Packs each sub-folder of the request's temp folder, and the user's Welletec folder
        /// without SHAFT, into CommonReports\&lt;date&gt;, then deletes the temp folder.
        /// </summary>
        private void PackRequestReport(DirectoryInfo tempDir, DirectoryInfo userAppdataPath)
        {
            // Named by local time to the second, so the folders sort in time order.
            var reportDir = new DirectoryInfo(Path.Combine(CommonReportsDir.FullName, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")));
            reportDir.Create();
            DiagnosticServiceSystem.Logger.Info("Создание отчета по требованию " + reportDir.FullName);
            // Each creator's sub-folder becomes its own zip, with the folder name as the root
            // entry because includeBaseDirectory is true.
            foreach (var dir in tempDir.EnumerateDirectories())
                ZipFile.CreateFromDirectory(dir.FullName, Path.Combine(reportDir.FullName, dir.Name + ".zip"), CompressionLevel.Optimal, true);
            // The user's folder is optional: if it is missing or fails to zip, an error is logged
            // and the report goes on without it.
            try
            {
                // Drops every file below a SHAFT folder at any depth.
                CreateFromDirectory(Path.Combine(userAppdataPath.FullName, "Welletec"), Path.Combine(reportDir.FullName, "WELLETEC.zip"),
                                    CompressionLevel.Optimal, true, folder => !folder.Contains("\\SHAFT\\"));
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            // Written after the zips, so the version file sits loose beside them.
            CollectExeVersion(reportDir.FullName);
            // Deleted only once every zip is written.
            tempDir.Delete(true);
            SendReport(reportDir.FullName, "", "Отчет по запущенным приложениям собран.");
        }

        /// <summary>
        /// Goes through DiagnosticServiceSystem.actorSystem rather than Context, so it can also be
        /// called from outside a message handler.
        /// </summary>
        public static void SendReport(string reportDir, string displayName, string message)
        {
            DiagnosticServiceSystem.Logger.Info($"Отчет {displayName} готов: {reportDir}");
            DiagnosticServiceSystem.actorSystem.ActorSelection(NotificationDispather).Tell(new SendNotificationData { InterfaceMessage = message, ReportPath = reportDir });
        }

        /// <summary>
        /// Writes the file version of the service that made the report into the report folder.
        /// </summary>
        public static void CollectExeVersion(string reportDir)
        {
            // If the assembly has no FileVersion, WriteAllText with null writes an empty file.
            var version = FileVersionInfo.GetVersionInfo(typeof(DiagnosticEventWatcher).Assembly.Location);
            File.WriteAllText(Path.Combine(reportDir, "DiagnosticServiceVersion.txt"), version.FileVersion);
        }

        /// <summary>
        /// ZipFile.CreateFromDirectory over only the files whose full path passes filter. The
        /// filter sees the path with Windows separators, as its callers write them.
        /// </summary>
        public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory, Func<string, bool> filter)
        {
            var source = new DirectoryInfo(sourceDirectoryName);
            // With includeBaseDirectory true, entry names start with the source folder's own name:
            // for C:\Data\Welletec, the file C:\Data\Welletec\A\b.log becomes "Welletec/A/b.log".
            string basePath = includeBaseDirectory ? source.Parent.FullName : source.FullName;
            // Create mode fails if the archive file already exists.
            using (var zip = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create))
            {
                foreach (var file in source.EnumerateFiles("*", SearchOption.AllDirectories).Where(f => filter(f.FullName.Replace(Path.DirectorySeparatorChar, '\\'))))
                    zip.CreateEntryFromFile(file.FullName, file.FullName.Substring(basePath.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace(Path.DirectorySeparatorChar, '/'), compressionLevel);
            }
        }
    }
}
