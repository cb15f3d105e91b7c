using System;
using System.Windows;
using System.Windows.Controls;
using Welletec.GARVANEX.DiagnosticService.Common;
using Hardcodet.Wpf.TaskbarNotification;

namespace Welletec.GARVANEX.AgentNotification
{
    /// <summary>
    ///     Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the info and settings windows before the main window.
        /// </summary>
        private void mnu_Close_Click( object sender, RoutedEventArgs e )
        {
            if( WindowInfomation.Instance != null )
            {
                WindowInfomation.Instance.Close();
            }

            if( WindowSettings.Instance != null )
            {
                WindowSettings.Instance.Close();
            }

            Close();
        }

        private void mnu_Info_Click( object sender, RoutedEventArgs e )
        {
            WindowInfomation.Instance.Show();
        }

        private void mnu_Settings_Click( object sender, RoutedEventArgs e )
        {
            WindowSettings.Instance.Show();
        }

        private void mnu_CollectMinidumps_Click( object sender, RoutedEventArgs e )
        {
            // Failures are only logged so that a failed request from the menu does not escape the
            // click handler.
            try
            {
                App.Logger.Info("Запущен сбор отчета по требованию");
                // The path must match the diagnostic service's actor system name, host, port and
                // actor hierarchy. With no sender given, the agent expects no reply.
                App.NotificationSystem.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher").Tell(new CollectMinidumps(), null);
            }
            catch(Exception ex)
            {
                App.Logger.Error($"{ex.Message} {ex.StackTrace}");
            }
        }

        private void senddiag_Click(object sender, RoutedEventArgs e)
        {

            // Fixed sample data for the test send window.
            var notif = new SendNotificationData
            {
                InterfaceMessage = "QQQ",
                ReportPath = @"C:\ProgramData\WELLETEC\ApplicationCrashReports\CommonReports\qqq"
            };

            var ws = new WindowSendReport(notif);
            ws.Show();

        }
    }
}
