using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Akka.Actor;
using Akka.Configuration;
using Welletec.GARVANEX.DiagnosticService.Common;
using Welletec.GARVANEX.SystemDiagnostic;
using Microsoft.Win32;
using NLog;
using System.ComponentModel;
using System.Windows;


namespace Welletec.GARVANEX.AgentNotification
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public static ActorSystem NotificationSystem;
        public static string AgentId = "";
        private bool enabled;

        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                NotifyPropertyChanged(nameof(Enabled));
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Enabled stays false until the DxDiag report has been written by the background task.
            Enabled = false;
            try
            {
                // The settings window reads autostart only from the HKLM Run key. Per-user entries
                // under HKCU are therefore removed at every start.
                var autorun = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (autorun.GetValue("Welletec.GARVANEX.AgentNotification") != null) autorun.DeleteValue("Welletec.GARVANEX.AgentNotification");
                autorun = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default).OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0\DiagnosticSettings", true);
                if (autorun?.GetValue("AutoStart") != null) autorun.DeleteValue("AutoStart");
                Logger.Info($"AgentNotificator запущен");
            }
            catch (Exception ex)
            {
                Logger.Error($"{ex.Message} {ex.StackTrace}");
            }
            // Empty when the AgentSupervisor value is missing.
            AgentId = RegistryData.GetLocalMachineReadOnly("AgentSupervisor", "")?.ToString() ?? "";
            try
            {
                // This try only covers scheduling the task. Anything thrown inside the task is not
                // caught here.
                Task.Run(() =>
                {
                    DxDiagInfo.WriteDxDiagIntoFile();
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
                // Without the actor system the agent cannot reach the diagnostic service, so the
                // application exits.
                Shutdown();
            }
        }

        public static void CreateActorSystem()
        {
            // This system listens on localhost:7084, while the service is addressed on
            // localhost:7086. The two ports must stay different.
            NotificationSystem = ActorSystem.Create("NotificationSystem", ConfigurationFactory.ParseString(
            @"
                akka 
                { 
                    stdout-loglevel = DEBUG
                    loglevel = DEBUG
                    log-config-on-start = on
                    loggers = [""Akka.Logger.NLog.NLogLogger, Akka.Logger.NLog""]
                    actor.provider = remote
                    remote 
                    {{
                        dot-netty.tcp 
                        {{
                            maximum-frame-size = 4000000b
                            hostname = localhost
                            port = 7084         
                        }}
                    }}
                    actor
                    {{
                        debug 
                        {{
                            receive = on # log any received message
                            autoreceive= on # log automatically received messages, e.g. PoisonPill
                            lifecycle = on # log actor lifecycle changes
                            event-stream = on # log subscription changes for Akka.NET event stream
                            unhandled = on # log unhandled messages sent to actors
                        }}
                    }}
                }}"));

            NotificationSystem.ActorOf(Props.Create(() => new NotificationSupervisor()), "NotificationSupervisor");
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // NotificationSystem is null if CreateActorSystem failed during startup.
            NotificationSystem?.Terminate();
            Logger.Info($"AgentNotificator отключен");
        }
    }
}
