/*
 * Binds straight to the SendNotificationData, so the XAML reads InterfaceMessage and ReportPath
 * from it. Send copies the folder through ReportFolder.CopyToReportsPath, logs the copy and shows
 * the target path, then closes. Any failure, such as a missing ReportsPath value, is logged and
 * shown while the window stays open for another try or Cancel.
 */
using System;
using System.Windows;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.GARVANEX.AgentNotification
{
    /// <summary>
    /// Offers a finished report folder of the service; Send copies it into the ReportsPath folder
    /// chosen in the settings window.
    /// </summary>
    public partial class WindowSendReport : Window
    {
        public SendNotificationData Data { get; }

        public WindowSendReport(SendNotificationData data)
        {
            InitializeComponent();
            Data = data;
            DataContext = Data;
        }

        private void btn_Send_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = ReportFolder.CopyToReportsPath(Data.ReportPath);
                App.Logger.Info($"Отчет {Data.ReportPath} скопирован в {target}");
                MessageBox.Show(this, string.Format(Properties.Resources.Dialog_SuccessText, target), Properties.Resources.Dialog_UtilHeader);
                // Closed only after the copy has succeeded.
                Close();
            }
            catch (Exception ex)
            {
                App.Logger.Error($"{ex.Message} {ex.StackTrace}");
                MessageBox.Show(this, string.Format(Properties.Resources.Dialog_FailureEnd, Properties.Resources.Dialog_FalureText, ex.Message), Properties.Resources.Dialog_UtilHeader);
            }
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
