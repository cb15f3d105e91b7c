using System;
using System.IO;
using Microsoft.Win32;
using NLog;

namespace Welletec.GARVANEX.DiagnosticService.Common
{
    /// <summary>
    /// Balloon or toast for the notification side. Icon: 1 information, 3 error. IsServiceDone:
    /// false while a crash report is being built, true when the work has ended, null otherwise.
    /// </summary>
    public class ShowBalloonMessage
    {
        public string Header { get; set; }
        public string Message { get; set; }
        public int Icon { get; set; }
        public bool? IsServiceDone { get; set; }
    }

    /// <summary>
    /// A finished report folder for the send-report window.
    /// </summary>
    public class SendNotificationData
    {
        public string InterfaceMessage { get; set; }
        public string ReportPath { get; set; }
    }

    /// <summary>
    /// Asks the plug-in's collector for an SD info report.
    /// </summary>
    public class CollectSDInfo { }

    /// <summary>
    /// The collector's answer: SDTempPath on success, SDExceptionMessage on failure.
    /// </summary>
    public class SDInfoFeedback
    {
        public string SDTempPath { get; set; }
        public string SDExceptionMessage { get; set; }
    }

    /// <summary>
    /// Asks the service for a report on request of every running product process.
    /// </summary>
    public class CollectMinidumps { }

    public class SendReportData
    {
        public int ServerType { get; set; }
        public string ReportPath { get; set; }
    }

    public class AutostartData
    {
        public bool Autostart { get; set; }
        public string AutostartModule { get; set; }
    }

    public class IsSDInfoComplete
    {
        public bool IsComplete { get; set; }
    }

    public enum ServerDestinationType { FTP, DISK }

    public enum MessageTypes { Info }

    /// <summary>
    /// Values under HKLM\SOFTWARE\WELLETEC\GARVANEX3.0\&lt;subKey&gt;.
    /// </summary>
    public static class RegistryData
    {
        private const string RootKey = @"SOFTWARE\WELLETEC\GARVANEX3.0";

        private static string KeyPath(string subKey) => String.IsNullOrEmpty(subKey) ? RootKey : RootKey + @"\" + subKey;

        /// <summary>
        /// Null when the key or the value is absent.
        /// </summary>
        public static object GetLocalMachineReadOnly(string name, string subKey)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(KeyPath(subKey), false))
                return key?.GetValue(name);
        }

        /// <summary>
        /// Writes defaultValue when the value is absent, then returns the stored value.
        /// </summary>
        public static object GetLocalMachine(string name, object defaultValue, RegistryValueKind kind, string subKey)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey(KeyPath(subKey)))
            {
                if (key.GetValue(name) == null)
                    key.SetValue(name, defaultValue, kind);
                return key.GetValue(name);
            }
        }
    }

    /// <summary>
    /// The send-report windows of the agent and the plug-in: a report folder is sent by copying it
    /// into the ReportsPath folder chosen in the settings.
    /// </summary>
    public static class ReportFolder
    {
        /// <summary>
        /// Copies reportPath with its sub-folders into ReportsPath\&lt;folder name&gt; and returns that
        /// path. A missing ReportsPath value throws.
        /// </summary>
        public static string CopyToReportsPath(string reportPath)
        {
            var source = new DirectoryInfo(reportPath);
            var target = Path.Combine(RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings").ToString(), source.Name);
            foreach (var file in source.GetFiles("*", SearchOption.AllDirectories))
            {
                var copy = new FileInfo(Path.Combine(target, file.FullName.Substring(source.FullName.Length).TrimStart(Path.DirectorySeparatorChar)));
                copy.Directory.Create();
                file.CopyTo(copy.FullName, true);
            }
            return target;
        }
    }

    /// <summary>
    /// Config of the actor system that the agent and the plug-in create: remote on localhost port
    /// 7084 only, messages capped near 4 MB by maximum-frame-size.
    /// </summary>
    public static class NotificationSystemConfig
    {
        public const string Hocon = @"
                akka 
                { 
                    stdout-loglevel = DEBUG
                    loglevel = DEBUG
                    log-config-on-start = on
                    loggers = [""Akka.Logger.NLog.NLogLogger, Akka.Logger.NLog""]
                    actor.provider = remote
                    remote 
                    {
                        dot-netty.tcp 
                        {
                            maximum-frame-size = 4000000b
                            hostname = localhost
                            port = 7084         
                        }
                    }
                    actor
                    {
                        debug 
                        {
                            receive = on # log any received message
                            autoreceive= on # log automatically received messages, e.g. PoisonPill
                            lifecycle = on # log actor lifecycle changes
                            event-stream = on # log subscription changes for Akka.NET event stream
                            unhandled = on # log unhandled messages sent to actors
                        }
                    }
                }";
    }

    public static class ReportLogger
    {
        private static readonly Logger Logger = LogManager.GetLogger("ReportLogger");

        public static void SendLogMessage(string text, MessageTypes type) => Logger.Log(LogLevel.FromString(type.ToString()), text);
    }

    public static class AkkaTerminationDebugging
    {
        /// <summary>
        /// Called when the address of a watched remote actor is gone: the other process ended or
        /// the connection broke.
        /// </summary>
        public static void Debug(string actorName) =>
            LogManager.GetCurrentClassLogger().Warn($"Связь с актором {actorName} потеряна: удаленная система недоступна");
    }
}
