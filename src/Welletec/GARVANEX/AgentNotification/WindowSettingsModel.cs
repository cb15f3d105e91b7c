/*
 * Holds the agent's diagnostic-report settings for binding: destination type, report folder and
 * autostart. The constructor loads them from the registry, the LocalPath setter recomputes
 * IsValid, and Save sends them to the watcher actor, so App.NotificationSystem must exist before
 * Save is called.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.GARVANEX.AgentNotification
{
    public class WindowSettingsModel: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public bool IsValid { get { return isvalid; } set { isvalid = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsValid")); } }
        private bool isvalid { get; set;  } = false;
        public int ServerType { get; set; }
        /// <summary>
        /// IsFtp and IsDisk both read and write ServerType, and setting either to false selects the
        /// other type, so the two flags always stay opposite.
        /// </summary>
        public bool IsFtp { get { return ServerType == (int)ServerDestinationType.FTP; } set { ServerType = value ? (int)ServerDestinationType.FTP : (int)ServerDestinationType.DISK; } }
        public bool IsDisk { get { return ServerType == (int)ServerDestinationType.DISK;} set { ServerType = value ? (int)ServerDestinationType.DISK : (int)ServerDestinationType.FTP; } }
        public bool AutoStart { get; set; }
        private string localPath { get; set; }
        public string LocalPath {  get { return localPath; } set { localPath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LocalPath")); 
             // The path is valid only if it has no invalid characters, is rooted, is under 150
             // characters and exists; an empty path fails the rooted check.
             IsValid = CheckInvalidPathChars(value) && Path.IsPathRooted(value) && value.Length < 150 && Directory.Exists(value);} }
        private bool CheckInvalidPathChars(string path) { foreach (var invalidChar in Path.GetInvalidPathChars()) { if (path.Contains(invalidChar)) return false; } return true; }
        public WindowSettings Parent { get; set; }
        public WindowSettingsModel(WindowSettings Parent)
        {
            this.Parent = Parent;

            var sd = RegistryData.GetLocalMachineReadOnly("DestinationType", "DiagnosticSettings");
            // A missing registry value defaults to FTP.
            ServerType = sd == null ? (int)ServerDestinationType.FTP : Convert.ToInt32(sd);

            var path = RegistryData.GetLocalMachineReadOnly("ReportsPath", "DiagnosticSettings");
            // Assigning through the property computes IsValid at load, so a missing path starts
            // invalid.
            LocalPath = path == null ? "" : path.ToString();

            // AutoStart is true whenever the Run key holds this value name, whatever its data.
            using (var autorun = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
            AutoStart = autorun.GetValue("Welletec.GARVANEX.AgentNotification") != null;
        }
        public void Save()
        {
            var watcherPath = "akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher";
            // Both messages are fire-and-forget; no reply is awaited.
            App.NotificationSystem.ActorSelection(watcherPath).Tell(new SendReportData { ServerType = ServerType, ReportPath = LocalPath });
            using (var currentProcess = Process.GetCurrentProcess())
            App.NotificationSystem.ActorSelection(watcherPath).Tell(new AutostartData { Autostart = AutoStart, AutostartModule = currentProcess.MainModule.FileName });
        }
    }
}
