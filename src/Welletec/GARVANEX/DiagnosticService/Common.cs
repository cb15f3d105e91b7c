/*
 * Builds a diagnostic report for one Windows process after it crashes or when a report is
 * requested. Each creator is an Akka actor: the constructor resolves the process owner's profile,
 * temp and roaming folders over WMI, and a Go message runs CreateReport synchronously and then
 * stops the actor. CreateReport gathers material into a temp folder in a fixed order: event logs
 * and system info, then logs, dumps and other data. For a crash it zips that material into a
 * timestamped folder under common application data, sends it on, and deletes the temp folder. The
 * subclasses choose which log folders are copied, whether dumps are gathered, and which zips are
 * made.
 */
namespace Welletec.GARVANEX.DiagnosticService
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Diagnostics.Eventing.Reader;
    using System.Management;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.Threading;
    using System.Security.Principal;
    using System.Security;
    using Welletec.GARVANEX.DiagnosticService.Common;
    using Akka.Actor;
    using Welletec.GARVANEX.SystemDiagnostic;
    using System.IO.Compression;
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using Microsoft.Win32;

    /// <summary>
    /// Job message handled by the creator. IsUponRequest true means a requested report: no dumps,
    /// no zipping, and the temp folder is handed to the watcher instead of being deleted. IsOnce
    /// gates the event-log and system-info export. An empty TempDirName makes CreateReport pick a
    /// random folder under the system temp path.
    /// </summary>
    public class Go { public bool IsUponRequest = false; public bool IsOnce=true; public string TempDirName = ""; }
    public class TimingGo { }
    /// <summary>
    /// Stops the creator. PreStart schedules one to itself as a watchdog.
    /// </summary>
    public class Break { }

    /// <summary>
    /// Actor base shared by all the process-specific creators. CreateReport calls the virtual
    /// Collect* and CompressReport hooks in a fixed order, and overrides fill them in.
    /// GetProcessOwner must have run before those hooks, because several of them read UserTempPath.
    /// </summary>
    public class DiagnosticReportCreatorBase : ReceiveActor
    {
        /// <summary>
        /// Derived in GetProcessOwner from the owner's TEMP variable, or from the profile path when
        /// that variable is not found. Subclasses look for application logs under it.
        /// </summary>
        public DirectoryInfo UserTempPath;
        /// <summary>
        /// Owner's roaming folder. It is handed to the watcher along with TempDir when a report was
        /// requested.
        /// </summary>
        public DirectoryInfo UserAppdataPath;
        /// <summary>
        /// Handle of the 35-minute Break timer, kept so PostStop can cancel it.
        /// </summary>
        private ICancelable RegisterTaskBreak;

        /// <summary>
        /// Staging folder. Every Collect* method writes its own subfolder here (SDInfo, Windows,
        /// Logs, Dumps), and the zip steps read these subfolders back by name.
        /// </summary>
        public DirectoryInfo TempDir;
        /// <summary>
        /// Root for finished crash reports. CompressReport creates one subfolder per application
        /// and run inside it.
        /// </summary>
        public DirectoryInfo ReportDir;

        public int ProcessId = -1;
        public string ProcessName = "";
        public string DisplayName = "";

        /// <summary>
        /// Filled by GetProcessOwner from WMI GetOwner. CollectSDInfo uses it with UserDomain to
        /// impersonate the owner on a domain machine.
        /// </summary>
        string UserName = "";
        string UserDomain = "";

        /// <summary>
        /// The owner lookup runs here, before any message is handled, so the user paths are already
        /// set when a Go arrives. If the lookup fails, the paths fall back to relative AppData
        /// folders.
        /// </summary>
        public DiagnosticReportCreatorBase(int ProcessId, string ProcessName, string DisplayName)  
        {
            this.ProcessId = ProcessId;
            this.ProcessName = ProcessName;
            this.DisplayName = DisplayName;

            DiagnosticServiceSystem.Logger.Info(String.Format("Current Process: {0}, {1}, {2}", ProcessId, ProcessName, DisplayName));

            GetProcessOwner(ProcessId);

            // CreateReport blocks the actor until it returns. Only after that is the actor
            // stopped, so one instance makes at most one report.
            Receive<Go>(g => { CreateReport(g.IsUponRequest, g.IsOnce, g.TempDirName); Context.Stop(Self); });
            // If no Go arrives, the scheduled Break ends the actor. A Break queued behind a
            // running Go is handled only after CreateReport returns.
            Receive<Break>(b => { Context.Stop(Self); });
        }

        protected override void PreStart()
        {
            // 35-minute lifetime limit, counted from actor start.
            RegisterTaskBreak = Context.System.Scheduler.ScheduleTellOnceCancelable(TimeSpan.FromMinutes(35), Context.Self, new Break(), ActorRefs.NoSender);
        }
        protected override void PostStop()
        {
            // Cancelling the timer keeps a Break from being delivered after the actor has already
            // stopped on a Go.
            RegisterTaskBreak.Cancel();
        }

        /// <summary>
        /// Set to true before collection and not cleared in this class, so a repeated CreateReport
        /// on the same instance returns at once.
        /// </summary>
        bool IsRunning = false;
        /// <summary>
        /// Shared between CollectSDInfo and the cleanup loop in CreateReport.
        /// </summary>
        bool IsSDInfoComplete = true;

        /// <summary>
        /// Empty until the base CompressReport sets it. Subclass zip steps and SendReport depend on
        /// it, so the base CompressReport must run first.
        /// </summary>
        public string CurrentReportDir = "";

        /// <summary>
        /// Orchestrates one report run. Order: notify, prepare folders, wait, collect, compress,
        /// send, clean up. Any exception inside the try is logged and skips the remaining steps,
        /// but the finally block still cleans up or hands off.
        /// </summary>
        public void CreateReport(bool IsUponRequest, bool IsOnce, string TempDirName)
        {
            // Guard against a second run on the same instance, checked before any notification or
            // folder is created.
            if (IsRunning) return;
            // Posts a balloon notification to a separate notification actor system through Akka
            // remoting. The header text, icon value and IsServiceDone all depend on whether the
            // report was requested or triggered by a crash.
            DiagnosticServiceSystem.actorSystem.ActorSelection("akka.tcp://NotificationSystem@localhost:7084/user/NotificationSupervisor/NotificationDispather").Tell(new ShowBalloonMessage()
            {
                Header = IsUponRequest ? "Найдено приложение\r\n" + DisplayName : "Ошибка приложения\r\n" + DisplayName,
                Message = "Идет сбор диагностических данных " + ProcessName + ".exe",
                Icon = IsUponRequest ? 1 : 3,
                IsServiceDone = IsUponRequest ? default(bool?) : false
            });
            // Example of the temp path: with an empty name, the system temp folder plus a random
            // name such as "x3k2a1b0.qzp".
            TempDir = new DirectoryInfo(String.IsNullOrEmpty(TempDirName) ? Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) : TempDirName);
            if (!TempDir.Exists) TempDir.Create();
            // Shared report root under common application data, created on first use.
            ReportDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "ApplicationCrashReports"));
            if (!ReportDir.Exists) ReportDir.Create();
            IsRunning = true;
            try
            {
                // Fixed 5-second pause before any collection. It holds the actor's thread.
                Thread.Sleep(5000);
                // With IsOnce false, no Windows or SDInfo folder is produced, so the zips of those
                // folders fail later and are only logged.
                if (IsOnce)
                {
                    CollectEventLogs();
                    CollectSDInfo();
                }
                CollectLogs();
                // Dumps are gathered only for crash reports.
                if (!IsUponRequest)
                    CollectDumps();

                CollectOtherData();

                // A requested report returns here: nothing is zipped or sent, and the finally
                // block passes TempDir to the watcher.
                if (!IsUponRequest)
                    CompressReport();
                else return;

                // Reached only for crash reports. CurrentReportDir was set by CompressReport just
                // before.
                DiagnosticEventWatcher.SendReport(CurrentReportDir, DisplayName ?? "", "При работе приложения " + ProcessName + ".exe возник сбой."); 
            }
            catch (Exception ex)
            {
                // Swallows every collection failure, so the actor still stops normally afterwards.
                DiagnosticServiceSystem.Logger.Error("Ошибка создания архива диагностики: " + ex.Message + "\n\r" + ex.StackTrace);
            }
            finally
            {
                // Errors during cleanup or hand-off are ignored.
                try
                {
                    // On a crash report the temp folder is deleted here. On a requested report it
                    // is left in place for the watcher to use.
                    if (!IsUponRequest)
                    {
                        // IsSDInfoComplete is false only while CollectSDInfo runs, so TempDir is
                        // not deleted until an SDInfo export has ended, whether it succeeded or
                        // failed.
                        while (!IsSDInfoComplete)
                        {
                            Thread.Sleep(1000);
                        }
                        // Recursive delete of everything staged. Zips already written to ReportDir
                        // are unaffected.
                        TempDir.Delete(true);
                    }
                    else DiagnosticServiceSystem.actorSystem.ActorSelection("/user/DiagnosticSupervisor/DiagnosticEventWatcher").Tell(new CreatorComplited { ReportDir = TempDir, UserAppdataPath = UserAppdataPath });
                }
                catch { }
            }
        }

        /// <summary>
        /// If any lookup fails, the exception is swallowed and the paths fall back to the profile's
        /// default folders, relative when the profile is unknown too.
        /// </summary>
        public void GetProcessOwner(int processId)
        {
            // Stays empty if any lookup fails, so the fallbacks below produce relative paths such
            // as "AppData\Roaming".
            string UserPath = "";
            string TempPath = "";
            try
            {
                // WMI query for the one Win32_Process row with this process id. If no row matches,
                // the loop does nothing and the fallbacks apply.
                string Query = string.Format("Select * From Win32_Process Where ProcessID = {0}", processId);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(Query);
                ManagementObjectCollection moc = searcher.Get();
                foreach (ManagementObject mo in moc)
                {
                    String[] argList = new string[] { String.Empty, String.Empty };
                    String[] ownerSid = new string[] { String.Empty };
                    
                    // GetOwner fills argList with user name then domain, and returns 0 on success.
                    // Any other value skips the whole profile lookup.
                    int owner = Convert.ToInt32(mo.InvokeMethod("GetOwner", argList));
                    int sidRes = Convert.ToInt32(mo.InvokeMethod("GetOwnerSid", ownerSid));
                    if (owner == 0)
                    {
                        UserName = argList[0];
                        UserDomain = argList[1];
                        DiagnosticServiceSystem.Logger.Info(String.Format("pid={0}|{1}@{2}", processId, UserName, UserDomain));
                        // The account is built from domain and user and translated to a SID,
                        // because Win32_UserProfile is keyed by SID.
                        NTAccount account = new NTAccount(argList[1], argList[0]);
                        SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                        // LocalPath of the matching profile becomes UserPath, for example
                        // C:\Users\ann. If more than one row matches, the last one wins.
                        string UserProfQuery = @"Select * From Win32_UserProfile Where SID = '" + sid.Value + "'";
                        ManagementObjectSearcher SearchUserProf = new ManagementObjectSearcher(UserProfQuery);
                        ManagementObjectCollection profiles = SearchUserProf.Get();
                        foreach (ManagementObject profile in profiles)
                        {
                            foreach (PropertyData pr in profile.Properties)
                            {
                                if (pr.Name.Equals("LocalPath", StringComparison.InvariantCultureIgnoreCase))
                                    UserPath = pr.Value.ToString();
                            }
                        }
                        String EnvQuery = @"Select * From Win32_Environment Where UserName = '" + argList[1].Replace("'", @"\'") + @"\\" + argList[0].Replace("'", @"\'") + "'";
                        ManagementObjectSearcher SearchEnviron = new ManagementObjectSearcher(EnvQuery);
                        ManagementObjectCollection variables = SearchEnviron.Get();
                        foreach (ManagementObject variable in variables)
                        {
                            // The value is taken as stored, so it may still contain unexpanded
                            // variables. That is why the code below handles them.
                            if (variable["Name"].ToString().Equals("TEMP", StringComparison.CurrentCultureIgnoreCase))
                                TempPath = variable["VariableValue"].ToString();
                        }
                    }
                }
            }
            catch { }
            // Only %USERPROFILE% is expanded. Example: "%USERPROFILE%\AppData\Local\Temp" with
            // UserPath C:\Users\ann gives C:\Users\ann\AppData\Local\Temp.
            if (TempPath.Contains("%USERPROFILE%"))
                UserTempPath = new DirectoryInfo(TempPath.Replace("%USERPROFILE%", UserPath));
            else UserTempPath = new DirectoryInfo(TempPath == "" ? Path.Combine(UserPath, @"AppData\Local\Temp") : TempPath);
            UserAppdataPath = new DirectoryInfo(Path.Combine(UserPath, @"AppData\Roaming"));
        }

        /// <summary>
        /// Writes SDInfoReport.xml into TempDir\SDInfo, running as the process owner where
        /// possible. While it runs, IsSDInfoComplete is false, which holds back the temp-folder
        /// delete in CreateReport.
        /// </summary>
        public void CollectSDInfo()
        {
            DiagnosticServiceSystem.Logger.Info("Экспорт SDInfo для процесса " + ProcessId.ToString());
            DirectoryInfo SDInfoDir = new DirectoryInfo(Path.Combine(TempDir.FullName, "SDInfo"));
            if (!SDInfoDir.Exists) SDInfoDir.Create();
            // An empty report file is created first, so SDInfoReport.xml exists even if the export
            // below fails.
            File.WriteAllText(Path.Combine(SDInfoDir.FullName, "SDInfoReport.xml"), "");
            IsSDInfoComplete = false;
            try
            {
                // On a domain machine the owner is impersonated by the name user@domain. Otherwise
                // the service's own process token is used. If IsInDomain throws, the general catch
                // below only logs, and the XML stays empty.
                WindowsIdentity winIdentityCurrent = Test.IsInDomain() ? new WindowsIdentity(UserName + "@" + UserDomain) : new WindowsIdentity(WindowsIdentity.GetCurrent(false).Token);
                using (WindowsImpersonationContext impersonatedUser = winIdentityCurrent.Impersonate())
                {
                    DiagnosticServiceSystem.Logger.Info("Current user = " + UserName + "@" + UserDomain);
                    try
                    {
                        // Full report including a dxdiag output path in the temp folder, written
                        // while impersonation is active.
                        Report r = new Report().GetReport(true, true, true, true, true, false, false, null, Path.Combine(Path.GetTempPath(), "SD_Info_dxdiag.xml"));
                        XmlReport.CreateReport(r, Path.Combine(SDInfoDir.FullName, "SDInfoReport.xml"), true, true, true, true, true, true, true);
                    }
                    finally
                    {
                        // Undo runs even if report creation throws, so the thread never leaves
                        // with the user's identity.
                        impersonatedUser.Undo(); // Stop impersonating
                    }
                }
            }
            catch (SecurityException ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.GetType().Name + " " + ex.Message + "\r\n" + ex.StackTrace + "\r\n" + UserName + "@" + UserDomain);
                // On a security failure, the report is retried without impersonation and with no
                // dxdiag path.
                Report r = new Report().GetReport(true, true, true, true, true, false, false, null, null);
                XmlReport.CreateReport(r, Path.Combine(SDInfoDir.FullName, "SDInfoReport.xml"), true, true, true, true, true, true, true);
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and SDInfoReport.xml stays empty.
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace);
            }
            finally
            {
                // Set in finally so the wait loop in CreateReport always ends. The watcher is told
                // as well.
                IsSDInfoComplete = true;
                DiagnosticServiceSystem.actorSystem.ActorSelection("/user/DiagnosticSupervisor/DiagnosticEventWatcher").Tell(new IsSDInfoComplete { IsComplete = true });
            }
        }

        public virtual void CollectEventLogs()
        {
            // Exports recent critical and error events into TempDir\Windows as .evtx files, plus
            // the local time-zone offset.
            DiagnosticServiceSystem.Logger.Info("Экспорт журналов для процесса " + ProcessId.ToString());

            DirectoryInfo WindowsDir = new DirectoryInfo(Path.Combine(TempDir.FullName, "Windows"));
            if (!WindowsDir.Exists)
                WindowsDir.Create();

            using (EventLogSession LogSession = new EventLogSession())
            {
                // Only .NET Runtime, Application Error and Application Hang events at level 1
                // (critical) or 2 (error) are exported. timediff is in milliseconds: 3600000 ms is
                // the last hour. The &lt; is an escaped < inside XML.
                string XPathQ = "<QueryList><Query Id=\"0\" Path=\"Application\"><Select Path=\"Application\">*[System[Provider[@Name='.NET Runtime' or @Name='Application Error' or @Name='Application Hang'] and (Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) &lt;=3600000]]]</Select></Query></QueryList>";

                LogSession.ExportLog("Application", PathType.LogName, XPathQ, Path.Combine(WindowsDir.FullName, "Application.evtx"));

                // System log uses the same level and one-hour filter, but accepts every provider.
                XPathQ = "<QueryList><Query Id=\"0\" Path=\"System\"><Select Path=\"System\">*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) &lt;=3600000]]]</Select></Query></QueryList>";

                // ExportLog fails if the target file already exists. That exception propagates to
                // CreateReport and skips the remaining steps.
                LogSession.ExportLog("System", PathType.LogName, XPathQ, Path.Combine(WindowsDir.FullName, "System.evtx"));

                // Only the base offset is written, so daylight saving is not reflected. Example:
                // UTC+3 is written as "03:00:00".
                File.WriteAllText(Path.Combine(WindowsDir.FullName, "TimeZone.info"), TimeZoneInfo.Local.BaseUtcOffset.ToString());
            }
        }

        /// <summary>
        /// Empty hook. Subclasses copy their application logs into TempDir\Logs.
        /// </summary>
        public virtual void CollectLogs()
        {
        }

        /// <summary>
        /// Empty hook, run for both crash and requested reports, after logs and dumps.
        /// </summary>
        public virtual void CollectOtherData()
        {
        }

        /// <summary>
        /// Empty hook, called only for crash reports.
        /// </summary>
        public virtual void CollectDumps()
        {
        }

        /// <summary>
        /// Polls every 2 seconds until a file matching DumpMask appears or 2 minutes pass. Both
        /// outcomes simply return, so the caller must check again for files itself.
        /// </summary>
        internal void WaitForDumps(DirectoryInfo DumpsDir, String DumpMask)
        {
            DateTime startTime = DateTime.Now;
            while (true)
            {
                int totalMinutes = 2;
                // The timeout is checked before each poll, so there are at most about 60 polls. A
                // missing folder counts as "no dumps yet".
                if (DateTime.Now - startTime >= TimeSpan.FromMinutes(totalMinutes))
                {
                    DiagnosticServiceSystem.Logger.Warn(string.Format("Файлы дампов для процесса \"{0}\" (ID:{1}) не были созданы в течении {2} минут.", ProcessName, ProcessId, totalMinutes));
                    return;
                }
                if (DumpsDir.Exists)
                    if (DumpsDir.EnumerateFiles(DumpMask).Count() > 0)
                        break;
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Creates the per-run report folder, zips TempDir\SDInfo into it and records the
        /// executable's version. Overrides call this first and then add their own zips to
        /// CurrentReportDir.
        /// </summary>
        public virtual void CompressReport()
        {
            //create a folder inside ReportDir named ProcessName
            DiagnosticServiceSystem.Logger.Info("Создание отчета для процесса " + ProcessId.ToString());
            // Maps one process name to a different folder name. Every other process name is used
            // as it is.
            string DirName = ProcessName == "CuttingRates" ? "CuttingModes" : ProcessName;
            // Folder name pattern: "yyyy-MM-dd HH-mm-ss pid-<id>" under ReportDir\<name>. Two runs
            // for the same pid in the same second would share a folder.
            DirectoryInfo AppReportDir =
                new DirectoryInfo(Path.Combine(ReportDir.FullName, DirName, String.Format("{0} pid-{1}", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"), ProcessId)));
            if (!AppReportDir.Exists) AppReportDir.Create();
            CurrentReportDir = AppReportDir.FullName;

            try
            {
                // includeBaseDirectory is true, so entries sit under "SDInfo/" inside the zip. If
                // the folder is missing, the error is only logged.
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "SDInfo"), Path.Combine(AppReportDir.FullName, "SDInfo.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }

            try
            {
                // Version collection is best-effort, and its failure is logged as a warning rather
                // than an error.
                DiagnosticEventWatcher.CollectExeVersion(CurrentReportDir);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Warn(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }

        /// <summary>
        /// Copies a file while tolerating locks. A missing source counts as success. Each
        /// IOException is followed by a 1-second sleep and a retry.
        /// </summary>
        public bool FileCopy(string source, string target)
        {
            // Nothing to copy. The caller sees true and logs no warning.
            if (!File.Exists(source)) return true;
            int FTimeout = 0;
            while (true)
            {
                try
                {
                    File.Copy(source, target);
                    return true;
                }
                catch (IOException)
                {
                    Thread.Sleep(1000);
                    // Post-increment: failures 1 to 300 compare 0 to 299 and retry, and failure
                    // 301 compares 300 and gives up, after about 301 seconds. A target that
                    // already exists also raises IOException, so it is retried the same way.
                    if (FTimeout++ == 300)
                    {
                        return false;
                    }
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Copies logs from a folder under the user's temp path into TempDir\Logs, and adds the Windows
    /// and Logs zips.
    /// </summary>
    public class DiagnosticReportCreatorPolinom : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorPolinom(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CollectLogs()
        {
            // Skipped silently when the owner's temp folder has no such subfolder, so no Logs
            // folder exists and the Logs zip is only logged as an error.
            DirectoryInfo SourceLogsDir = new DirectoryInfo(Path.Combine(UserTempPath.FullName, "Polynom", "Logs"));
            if (SourceLogsDir.Exists)
                CopyLast(SourceLogsDir, new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs")));
        }

        /// <summary>
        /// Copies top-level files written within the last 300 days. File.Copy does not overwrite,
        /// so a name clash throws to CreateReport.
        /// </summary>
        private void CopyLast(DirectoryInfo SourceDir, DirectoryInfo DestinitionDir)
        {
            if (!DestinitionDir.Exists) DestinitionDir.Create();
            foreach (FileInfo fi in SourceDir.EnumerateFiles())
            {
                if (DateTime.Now - fi.LastWriteTime <= TimeSpan.FromDays(300))
                    File.Copy(fi.FullName, Path.Combine(DestinitionDir.FullName, fi.Name));
            }
        }

        /// <summary>
        /// The base runs first because it sets CurrentReportDir, which both zip targets below need.
        /// </summary>
        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Logs"), Path.Combine(CurrentReportDir, "Logs.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Only adds a zip of the exported Windows event logs.
    /// </summary>
    public class DiagnosticReportCreatorProfile : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorProfile(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Only adds a zip of the exported Windows event logs.
    /// </summary>
    public class DiagnosticReportCreatorWorkNorm : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorWorkNorm(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Copies logs through CollectOtherData rather than CollectLogs, so the copy runs for both
    /// crash and requested reports.
    /// </summary>
    public class DiagnosticReportCreatorCuttingRates : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorCuttingRates(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CollectOtherData()
        {
            // Process names containing "WeldingConfig" read the Welding log folder. Every other
            // name reads the CuttingModes folder.
            if (ProcessName.Contains("WeldingConfig"))
            {
                DirectoryInfo Logs = new DirectoryInfo(Path.Combine(UserTempPath.FullName, "Welding", "Logs"));
                if (Logs.Exists)
                    CopyRecursive(Logs, new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs")));
            }
            else
            {
                DirectoryInfo Logs = new DirectoryInfo(Path.Combine(UserTempPath.FullName, "CuttingModes", "Logs"));
                if (Logs.Exists)
                    CopyRecursive(Logs, new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs")));
            }
        }

        /// <summary>
        /// Copies every top-level file of SourceDir, of any age. Subfolders are not visited.
        /// </summary>
        private void CopyRecursive(DirectoryInfo SourceDir, DirectoryInfo DestinitionDir)
        {
            if (!DestinitionDir.Exists) DestinitionDir.Create();
            foreach (FileInfo fi in SourceDir.EnumerateFiles("*.*"))
            {
                File.Copy(fi.FullName, Path.Combine(DestinitionDir.FullName, fi.Name));
            }
        }

        /// <summary>
        /// Zips Windows and Logs after the base zip. Each one fails independently and is only
        /// logged.
        /// </summary>
        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Logs"), Path.Combine(CurrentReportDir, "Logs.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Only adds a zip of the exported Windows event logs.
    /// </summary>
    public class DiagnosticReportCreatorEdizm : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorEdizm(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Copies that server's recent log files, and on crashes gathers dump files plus a text file
    /// that an external tool produces from each dump.
    /// </summary>
    public class DiagnosticReportCreatorLoodsman : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorLoodsman(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CollectLogs()
        {
            string LogMask = "";
            // The process name selects the log file mask.
            switch(ProcessName)
            {
                case "AppServerLoadBalancer":
                    LogMask = "LoadBalancer*.log";
                    break;
                case "AppServerLoadTracker":
                    LogMask = "LoadTracker*.log";
                    break;
                case "Welletec.Plm.AppServer":
                    LogMask = "LoodsmanServerApplication*.log";
                    break;
                case "Welletec.Plm.AppServerNativeHost":
                    LogMask = "AppServerNativeHost*.log";
                    break;
            }
            DirectoryInfo LoodsmanLogDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "LOODSMAN"));
            if (LoodsmanLogDir.Exists)
            {
                DirectoryInfo LogsDir = new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs"));
                if (!LogsDir.Exists) LogsDir.Create();
                // Only the top level of the shared log folder is searched.
                foreach (FileInfo li in LoodsmanLogDir.EnumerateFiles(LogMask, SearchOption.TopDirectoryOnly))
                {
                    // Keeps files written within the last 2 days. They land in the Logs folder
                    // created just above.
                    if (DateTime.Now - li.LastWriteTime <= TimeSpan.FromDays(2))
                        File.Copy(li.FullName, Path.Combine(TempDir.FullName, "Logs", li.Name));
                }
            }
        }

        /// <summary>
        /// Waits up to 2 minutes for dumps of this pid. Each dump gets an external tool run, and
        /// then the dump and its text file are copied into TempDir\Dumps.
        /// </summary>
        public override void CollectDumps()
        {
            DirectoryInfo LoodsmanDumpsDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELLETEC", "LOODSMAN", "Dumps"));
            // Mask example: pid 4120 gives "*.*.4120.dmp", matching names such as "a.b.4120.dmp".
            WaitForDumps(LoodsmanDumpsDir, "*.*." + ProcessId.ToString() + ".dmp");
            DirectoryInfo DumpsDir = new DirectoryInfo(Path.Combine(TempDir.FullName, "Dumps"));
            if (!DumpsDir.Exists) DumpsDir.Create();
            DiagnosticServiceSystem.Logger.Info(string.Format("Подготовка дампов для процесса {0}", ProcessId));
            if (LoodsmanDumpsDir.Exists)
            {
                IEnumerable<FileInfo> Dmp = LoodsmanDumpsDir.EnumerateFiles(string.Format("*.*.{0}.dmp", ProcessId), SearchOption.TopDirectoryOnly);
                if (Dmp.Count() > 0)
                {
                    foreach (FileInfo di in Dmp)
                    {
                        // The text output sits next to the dump, with the same base name and .txt:
                        // "a.b.4120.dmp" gives "a.b.4120.txt".
                        string TxtName = Path.Combine(Path.GetDirectoryName(di.FullName), Path.GetFileNameWithoutExtension(di.Name) + ".txt");
                        using (Process ap = new Process())
                        {
                            // Hidden, non-shell start with output redirected. The tool gets the
                            // pid, the dump path and the text path.
                            ap.StartInfo.FileName = "AeDebug4D.exe";
                            ap.StartInfo.Arguments = string.Format("-r {0} \"{1}\" \"{2}\"", ProcessId, di.FullName, TxtName);
                            ap.StartInfo.UseShellExecute = false;
                            ap.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            ap.StartInfo.RedirectStandardOutput = true;
                            ap.StartInfo.RedirectStandardError = true;
                            ap.Start();
                            // Waits at most 30 seconds. The tool is not stopped afterwards, so the
                            // text file may still be incomplete or locked, which FileCopy then
                            // retries.
                            ap.WaitForExit(30000);
                        }
                        // The dump may still be locked by its writer, so FileCopy retries for
                        // about five minutes.
                        bool CopyDmp = FileCopy(di.FullName, Path.Combine(DumpsDir.FullName, di.Name));
                        if (!CopyDmp)
                            DiagnosticServiceSystem.Logger.Warn("Не удалось получить доступ к файлу " + di.FullName + " в течении 5 минут.");
                        // If the tool produced no text file, FileCopy returns true and nothing is
                        // copied.
                        bool CopyTxt = FileCopy(TxtName, Path.Combine(DumpsDir.FullName, Path.GetFileName(TxtName)));
                        if (!CopyTxt)
                            DiagnosticServiceSystem.Logger.Warn("Не удалось получить доступ к файлу " + di.FullName + " в течении 5 минут.");
                    }
                }
                else DiagnosticServiceSystem.Logger.Warn(string.Format("Файлы дампов для процесса \"{0}\" (ID:{1}) не обнаружены", ProcessName, ProcessId));
            }
            else DiagnosticServiceSystem.Logger.Warn("Папка с дампами \"" + LoodsmanDumpsDir.FullName + "\" не обнаружена");
        }

        /// <summary>
        /// Adds the Windows, Logs and Dumps zips after the base zip, each failing independently.
        /// </summary>
        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Logs"), Path.Combine(CurrentReportDir, "Logs.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Dumps"), Path.Combine(CurrentReportDir, "Dumps.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Copies recent calculation logs from the user's temp path, and adds the Windows and Logs
    /// zips.
    /// </summary>
    public class DiagnosticReportCreatorModNorm : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorModNorm(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CollectOtherData()
        {
            DirectoryInfo SourceLogsDir = new DirectoryInfo(Path.Combine(UserTempPath.FullName, "Calculations", "Logs"));
            if (SourceLogsDir.Exists)
                CopyLast(SourceLogsDir, new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs")));
        }

        /// <summary>
        /// Same as the other CopyLast methods, but the age limit here is 48 hours.
        /// </summary>
        private void CopyLast(DirectoryInfo SourceDir, DirectoryInfo DestinitionDir)
        {
            if (!DestinitionDir.Exists) DestinitionDir.Create();
            foreach (FileInfo fi in SourceDir.EnumerateFiles())
            {
                if (DateTime.Now - fi.LastWriteTime <= TimeSpan.FromHours(48))
                    File.Copy(fi.FullName, Path.Combine(DestinitionDir.FullName, fi.Name));
            }
        }

        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Logs"), Path.Combine(CurrentReportDir, "Logs.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    /// <summary>
    /// Copies recent logs from the user's temp path, and adds the Windows and Logs zips.
    /// </summary>
    public class DiagnosticReportCreatorVertical : DiagnosticReportCreatorBase
    {
        public DiagnosticReportCreatorVertical(int ProcessId, string ProcessName, string DisplayName) :
            base(ProcessId, ProcessName, DisplayName) { }

        public override void CollectOtherData()
        {
            DirectoryInfo SourceLogsDir = new DirectoryInfo(Path.Combine(UserTempPath.FullName, "Vertical", "Logs"));
            if (SourceLogsDir.Exists)
                CopyLast(SourceLogsDir, new DirectoryInfo(Path.Combine(TempDir.FullName, "Logs")));
        }

        /// <summary>
        /// Keeps top-level files written within the last 2 days. Existing targets are not
        /// overwritten.
        /// </summary>
        private void CopyLast(DirectoryInfo SourceDir, DirectoryInfo DestinitionDir)
        {
            if (!DestinitionDir.Exists) DestinitionDir.Create();
            foreach (FileInfo fi in SourceDir.EnumerateFiles())
            {
                if (DateTime.Now - fi.LastWriteTime <= TimeSpan.FromDays(2))
                    File.Copy(fi.FullName, Path.Combine(DestinitionDir.FullName, fi.Name));
            }
        }

        public override void CompressReport()
        {
            base.CompressReport();
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Windows"), Path.Combine(CurrentReportDir, "Windows.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
            try
            {
                ZipFile.CreateFromDirectory(Path.Combine(TempDir.FullName, "Logs"), Path.Combine(CurrentReportDir, "Logs.zip"), CompressionLevel.Optimal, true);
            }
            catch (Exception ex)
            {
                DiagnosticServiceSystem.Logger.Error(ex.Message + "\r\n" + ex.StackTrace + "\r\n");
            }
        }
    }

    #region Test
    /// <summary>
    /// Domain-membership check used by CollectSDInfo to choose how the owner is impersonated.
    /// </summary>
    public class Test
    {
        /// <summary>
        /// Uses NetGetJoinInformation for the local machine. Returns true only when the machine is
        /// joined to a domain, and workgroup or unjoined machines give false.
        /// </summary>
        public static bool IsInDomain()
        {
            var status = Win32.NetJoinStatus.NetSetupUnknownStatus;

            var pDomain = IntPtr.Zero;
            var errorCode = Win32.NetGetJoinInformation(null, out pDomain, out status);
            if (pDomain != IntPtr.Zero)
            {
                // The API allocates the name buffer, so it is freed here before the result is
                // examined.
                Win32.NetApiBufferFree(pDomain);
            }
            if (errorCode == 0)
            {
                return status == Win32.NetJoinStatus.NetSetupDomainName;
            }
            else
            {
                // A non-zero API result throws, with the last Win32 error wrapped as the inner
                // exception.
                throw new Exception(
                    "Domain Info Get Failed", new Win32Exception());
            }
        }
    }
    #endregion
}
