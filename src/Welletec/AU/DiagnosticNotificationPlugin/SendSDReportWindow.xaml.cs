/*
 * Builds its own SendInfoDlgModel from the SendNotificationData and binds the window to it, so the
 * texts it changes never touch the control's static Model, which it uses only for its logger. Send
 * passes the stored ReportPath to ReportFolder.CopyToReportsPath and leaves the window open with
 * the outcome shown in the bound texts.
 */
using System;
using System.Windows;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Offers to send a finished report: shows the service's message and the report folder, and on
    /// Send copies that folder into the ReportsPath folder of the diagnostic settings.
    /// </summary>
    public partial class SendSDReportWindow : Window
    {
        private readonly SendNotificationData data;
        private readonly SendInfoDlgModel model;

        public SendSDReportWindow(SendNotificationData data)
        {
            InitializeComponent();

            this.data = data;
            model = new SendInfoDlgModel
            {
                ProcessName = data.InterfaceMessage,
                DetailsInformation = data.ReportPath,
                FailureText = ""
            };
            DataContext = model;
        }

        private void btn_Send_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = ReportFolder.CopyToReportsPath(data.ReportPath);

                // Cleared on success so the text of an earlier failed attempt goes away.
                model.FailureText = "";
                model.DetailsInformation = string.Format(Properties.Resources.Dialog_SuccessText, target);
            }
            catch (Exception ex)
            {
                // Needs the DiagnosticNotificationControl to have been created first, because
                // Model is only set in its constructor.
                DiagnosticNotificationControl.Model.Logger.Error(ex.Message + " " + ex.StackTrace);
                model.FailureText = string.Format(Properties.Resources.Dialog_FailureEnd, Properties.Resources.Dialog_FalureText, ex.Message);
            }
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
