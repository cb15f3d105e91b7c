/*
 * Runs the notification agent. At startup it removes two autostart registry values from the
 * current user's hive, reads the agent id from the local machine hive, writes DirectX diagnostics
 * on a background task, and then creates the Akka actor system with its supervisor. Enabled starts
 * false and turns true once that diagnostics task finishes or fails to start, raising
 * PropertyChanged for bindings. If the actor system cannot be created, the application shuts down;
 * on exit, whatever system exists is terminated.
 */
using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;
using NLog;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using Welletec.GARVANEX.SystemDiagnostic;

namespace Welletec.GARVANEX.AgentNotification
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Основная системы акторов
        /// </summary>
        public static ActorSystem NotificationSystem;

        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// and it is also called from a pool thread at the end of the diagnostics task.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                NotifyPropertyChanged("Enabled");
            }
        }

        /// <summary>
        /// Empty until Application_Startup fills it. WindowInfomation copies it once when
        /// constructed, so a window created earlier keeps the empty value.
        /// </summary>
        public static string AgentId = "";

        private bool enabled;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Enabled = false;
            try
            {
                var RegHCU = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default);
                // Opened writable so the entry can be deleted. Any exception in this block is
                // logged and skips the remaining registry cleanup without stopping startup.
                var RegHCUKey = RegHCU.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                
                if (RegHCUKey.GetValue("Welletec.GARVANEX.AgentNotification") != null)
                {
                    RegHCUKey.DeleteValue("Welletec.GARVANEX.AgentNotification");

                }
                RegHCUKey.Dispose();

                // This key may not exist, hence the null-conditional calls.
                RegHCUKey = RegHCU.OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0\DiagnosticSettings", true);
                if (RegHCUKey?.GetValue("AutoStart") != null)
                {
                    RegHCUKey.DeleteValue("AutoStart");
                }
                RegHCUKey?.Dispose();

                Logger.Info("AgentNotificator запущен");


            }
            catch (Exception ex)
            {
                Logger.Error($"{ex.Message} {ex.StackTrace}");
            }


            // The final fallback keeps AgentId non-null when the registry helper returns null.
            AgentId = RegistryData.GetLocalMachineReadOnly("AgentSupervisor", "")?.ToString() ?? "";

            try
            {
                // Not awaited, so startup continues while diagnostics are written; this catch
                // covers only starting the task, and the task logs its own failure.
                Task.Run(() =>
                {
                    try { DxDiagInfo.WriteDxDiagIntoFile(); }
                    catch (Exception ex) { Logger.Error($"{ex.Message} {ex.StackTrace}"); }
                    Enabled = true;
                });
            }
            catch (Exception ex)
            {
                Logger.Error($"{ex.Message} {ex.StackTrace}");
                Enabled = true;
            }
            try
            {
                CreateActorSystem();
            }
            catch (Exception ex)
            {
                Logger.Error($"{ex.Message} {ex.StackTrace}");
                // Startup does not continue past a failed actor system; the application is shut
                // down after logging.
                Shutdown();
            }
        }

        public static void CreateActorSystem()
        {
            var systemName = "NotificationSystem";
            // This system listens on localhost:7084, while the service is addressed on
            // localhost:7086. The two ports must stay different.
            // Remote provider listening on localhost port 7084 only, with messages capped near 4
            // MB by maximum-frame-size.
            NotificationSystem = ActorSystem.Create(systemName, Akka.Configuration.ConfigurationFactory.ParseString(NotificationSystemConfig.Hocon));

            //запускаем супервизор
            NotificationSystem.ActorOf(Props.Create(() => new NotificationSupervisor()), "NotificationSupervisor");

        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Terminate is started but not awaited, so exit does not wait for the actors to stop.
            NotificationSystem?.Terminate();
            Logger.Info("AgentNotificator отключен");
        }
    }


}
