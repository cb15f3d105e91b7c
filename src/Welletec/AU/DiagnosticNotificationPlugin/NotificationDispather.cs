/*
 * Receives notification messages from the diagnostic service and reflects them in the UI and in
 * the shared DiagnosticNotificationControl.Model. When constructed, it creates the
 * NotificationSDInfoCollector child. A SendNotificationData message ends any work in progress and
 * opens a SendSDReportWindow. A ShowBalloonMessage is logged, may raise a toast and updates the
 * header and text; it then starts or ends the in-progress state according to IsServiceDone. Every
 * sender is watched, and Terminated messages are logged.
 */
using System;
using System.Windows;
using Akka.Actor;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.AU.PluginConnector;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class NotificationDispather : ReceiveActor
    {
        /// <summary>
        /// Static control used to raise toasts; it must be assigned before a ShowBalloonMessage
        /// arrives, otherwise the ShowMessage call throws and is only logged.
        /// </summary>
        public static DiagnosticNotificationControl ParentControl;

        public NotificationDispather()
        {
            // The child is named after its type, so its path ends in NotificationSDInfoCollector
            // under this actor.
            Context.ActorOf(Props.Create(() => new NotificationSDInfoCollector()), nameof(NotificationSDInfoCollector));

            Receive<SendNotificationData>(s =>
            {
                // Watching the sender makes this actor receive Terminated when the sender stops,
                // handled by the last Receive below.
                Context.Watch(Sender);
                
                // Window and model changes are queued on the WPF dispatcher thread with
                // BeginInvoke, since the actor thread cannot touch UI objects; the actor does not
                // wait for them.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Releases the work mutex, clears InProgress and stops the timer; if one
                        // step throws, the later steps are skipped, but the report window is still
                        // shown.
                        PluginMutex.RemoveWorkMutex(DiagnosticNotificationControl.Model.onwork);
                        DiagnosticNotificationControl.Model.InProgress = false;                  
                        DiagnosticNotificationControl.Model.Timer.Stop();
                    }
                    catch (Exception e)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                        
                    }
                    new SendSDReportWindow(s).Show();
                }));
                
            });

            Receive<ShowBalloonMessage>(sbm =>
            {
                Context.Watch(Sender);

                DiagnosticNotificationControl.Model.Logger.Info(string.Format("Получено сообщение от службы:\r\n{0}\r\n{1}\r\n{2}\r\n{3}\r\n\r\n", sbm.Header, sbm.Icon, sbm.IsServiceDone, sbm.Message));

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Icon 1 maps straight to Information; any other value is parsed from its
                    // numeric text, and if Enum.Parse throws the type falls back to Information.
                    ToastNotificationType type;
                    try
                    {
                        if (sbm.Icon == 1)
                        {
                            type = ToastNotificationType.Information;
                        }
                        else
                        {
                            type = (ToastNotificationType)Enum.Parse(typeof(ToastNotificationType), sbm.Icon.ToString());
                        }
                        
                    }
                    catch
                    {
                        type = ToastNotificationType.Information;
                    }

                    try
                    {
                        // The toast appears only when the main window is minimized or not visible;
                        // otherwise only the model fields below change.
                        if (Application.Current.MainWindow.WindowState == WindowState.Minimized ||
                            Application.Current.MainWindow.Visibility != Visibility.Visible)
                        {
                            ParentControl.ShowMessage(sbm.Header, sbm.Message, TimeSpan.FromSeconds(10), type);
                        }
                    }
                    catch (Exception e)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                    }

                    try
                    {
                        // Line breaks become spaces so header and text fit one line; a null Header
                        // or Message throws here and is logged.
                        DiagnosticNotificationControl.Model.MessageHeader = sbm.Header.Replace("\r\n", " ");
                        DiagnosticNotificationControl.Model.MessageText = sbm.Message.Replace("\r\n", " ");
                    }
                    catch (Exception e)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                    }
                }));

                // These state changes run on the actor thread right away, so they can happen
                // before the queued UI update above.
                if (sbm.IsServiceDone == true)
                {
                    try
                    {
                        PluginMutex.RemoveWorkMutex(DiagnosticNotificationControl.Model.onwork);
                        DiagnosticNotificationControl.Model.InProgress = false;
                        DiagnosticNotificationControl.Model.Timer.Stop();                        
                    }
                    catch (Exception e)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                    }

                }

                if (sbm.IsServiceDone == false)
                {
                    try
                    {
                        // The handle stored in onwork is the one later passed to RemoveWorkMutex
                        // when the work ends.
                        DiagnosticNotificationControl.Model.onwork = PluginMutex.AddWorkMutex();
                        DiagnosticNotificationControl.Model.Timer.Start();
                        DiagnosticNotificationControl.Model.InProgress = true;
                    }
                    catch (Exception e)
                    {
                        DiagnosticNotificationControl.Model.Logger.Error(e.Message + " " + e.StackTrace);
                    }

                }

            });
            Receive<Terminated>(t =>
            {
                
                DiagnosticNotificationControl.Model.Logger.Info(string.Format("Актор {0} был уничтожен, AddressTerminated = {1}, Existence confirmed = {2}", t.ActorRef.Path, t.AddressTerminated, t.ExistenceConfirmed));

                // Only terminations caused by a lost remote address go to
                // AkkaTerminationDebugging, keyed by the actor's name.
                if (t.AddressTerminated)
                    AkkaTerminationDebugging.Debug(t.ActorRef.Path.Name);
            });
        }
    }
}
