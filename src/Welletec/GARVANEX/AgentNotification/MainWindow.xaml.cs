/*
 * Code-behind for the main window, whose menu items close the application windows, open the info
 * and settings windows, ask a diagnostic actor to collect minidumps, and open a send-report
 * window. The info and settings windows are reached through their static Instance members. The
 * minidump request goes out through the App's actor system.
 */
using Welletec.GARVANEX.AgentNotification.Properties;
using Welletec.GARVANEX.DiagnosticService.Common;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Welletec.GARVANEX.AgentNotification
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }


        private void mnu_Close_Click(object sender, RoutedEventArgs e)
        {
            // The secondary windows are closed first, and the null-conditional skips any whose
            // Instance is null.
            WindowInfomation.Instance?.Close();
            WindowSettings.Instance?.Close();

 
            Close();
        }

        private void mnu_Info_Click(object sender, RoutedEventArgs e)
        {
            WindowInfomation.Instance.Show();

        }

        private void mnu_Settings_Click(object sender, RoutedEventArgs e)
        {
            WindowSettings.Instance.Show();

        }

       

        private void mnu_CollectMinidumps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App.Logger.Info("Запущен сбор отчета по требованию");
                // Tell with a null sender sends a one-way message with no reply address. Any
                // exception from selecting or sending is logged instead of leaving the click
                // handler.
                App.NotificationSystem.ActorSelection("akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher")
                .Tell(new CollectMinidumps(), null);
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex.Message + " " + ex.StackTrace);
            }
        }

        private void senddiag_Click(object sender, RoutedEventArgs e)
        {
            // Opens a send-report window without blocking, using fixed data, whereas the
            // dispatcher actor shows the same window as a modal dialog.
            SendNotificationData sn = new SendNotificationData()
            {
                InterfaceMessage = "QQQ",
                ReportPath = @"C:\ProgramData\WELLETEC\ApplicationCrashReports\CommonReports\qqq"
            };
            new WindowSendReport(sn).Show();
        }
    }
}
