/*
 * Builds a diagnostic report on request and sends the outcome back to the diagnostic service. On
 * CollectSDInfo, it writes an XML report to a timestamped file in the temp folder. It then sends
 * an SDInfoFeedback to the diagnostic system's DiagnosticEventWatcher actor, carrying either the
 * file path or the error text. The actor runs as a child of NotificationDispather.
 */
using System;
using System.IO;
using Akka.Actor;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.GARVANEX.DiagnosticService.Common;
using Welletec.GARVANEX.SystemDiagnostic;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class NotificationSDInfoCollector : ReceiveActor
    {
        public NotificationSDInfoCollector()
        {
            Receive<CollectSDInfo>(csd =>
            {
                try
                {
                    Context.Watch(Sender);
                    DiagnosticNotificationControl.Model.Logger.Info("Запущен сбора отчета SD_Info 3");
                    ReportLogger.SendLogMessage("Сбор отчета запущен через AgentNotificator\r\n", MessageTypes.Info);

                    // This static Report setting is switched off before the report is built and is
                    // not restored here.
                    Report.GetApplicationLogs = false;
                    SDInfoFeedback sdInfoFeedback;
                    // The name holds day-month-year and hour-minute-second joined by hyphens and
                    // an underscore, with no colons, so it is a valid file name; two requests in
                    // the same second produce the same path.
                    var localPath = Path.Combine(Path.GetTempPath(), "SD_Report_" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss") + ".xml");

                    try
                    {
                        XmlReport.CreateReport(new Report().GetReport(), localPath);
                        // Exactly one of SDTempPath and SDExceptionMessage is set, letting the
                        // receiver tell success from failure.
                        sdInfoFeedback = new SDInfoFeedback()
                        {
                            SDTempPath = localPath,
                            SDExceptionMessage = null
                        };
                        DiagnosticNotificationControl.Model.Logger.Info("Сбор отчета SD_Info 3 завершен");
                    }
                    catch (Exception e)
                    {
                        sdInfoFeedback = new SDInfoFeedback()
                        {
                            SDTempPath = null,
                            SDExceptionMessage = e.Message + " " + e.StackTrace
                        };
                        DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                    }
                    // Feedback is sent in both cases through an ActorSelection on the shared
                    // NotificationSystem without awaiting a reply; the outer catch logs any
                    // failure of this send or of the earlier logging.
                    DiagnosticNotificationControl.Model.NotificationSystem.ActorSelection(
                        "akka.tcp://DiagnosticSystem@localhost:7086/user/DiagnosticSupervisor/DiagnosticEventWatcher").Tell(sdInfoFeedback);
                
                }
                catch (Exception e)
                {
                    DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                }
            });
            
            Receive<Terminated>(t =>
            {
                DiagnosticNotificationControl.Model.Logger.Info(string.Format("Актор {0} был уничтожен, AddressTerminated = {1}, Existence confirmed = {2}", t.ActorRef.Path, t.AddressTerminated, t.ExistenceConfirmed));

                if (t.AddressTerminated)
                    AkkaTerminationDebugging.Debug(t.ActorRef.Path.Name);
            });
        }
    }
}
