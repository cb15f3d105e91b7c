/*
 * Actor that turns incoming messages into UI work: report requests open a modal send-report
 * window, and balloon requests show a tray tip on the main window's notify icon. Each sender is
 * watched so that its termination arrives as a Terminated message, which is logged.
 */
using Akka.Actor;
using NLog;
using Welletec.GARVANEX.DiagnosticService.Common;
using System.Windows.Threading;
using System;
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using Welletec.GARVANEX.AgentNotification.Properties;

namespace Welletec.GARVANEX.AgentNotification
{
    public class NotificationDispather : ReceiveActor
    {

        public NotificationDispather()
        {
            Receive<SendNotificationData>(s =>
            {
                Context.Watch(Sender);
                // BeginInvoke queues the work on the WPF dispatcher thread and returns at once.
                // This keeps the actor's thread out of the modal ShowDialog loop and away from UI
                // objects.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {

                    WindowSendReport ws = new WindowSendReport(s);
                    ws.ShowDialog();
                }));
            });

            Receive<ShowBalloonMessage>(sbm =>
            {
                Context.Watch(Sender);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The icon is mapped by name: the text from sbm.Icon's ToString must match
                        // a BalloonIcon member, or Enum.Parse throws and the catch below logs it.
                        var icon = (BalloonIcon)Enum.Parse(typeof(BalloonIcon), sbm.Icon.ToString());
                        MainWindow mw = (MainWindow)Application.Current.MainWindow;
                        mw.AgentNotifyIcon.ShowBalloonTip(sbm.Header, sbm.Message, icon);
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetCurrentClassLogger().Error(ex);
                    }
                }));



            });

            Receive<Terminated>(t =>
            {
                App.Logger.Info($"Актор {t.ActorRef.Path} был уничтожен, AddressTerminated = {t.AddressTerminated}, Existence confirmed = {t.ExistenceConfirmed}");
                // AddressTerminated is set when the watched actor's whole remote address became
                // unreachable. Only then is the extra debugging call made with the actor's name.
                if (t.AddressTerminated)
                { AkkaTerminationDebugging.Debug(t.ActorRef.Path.Name); }
            });
        }
    }
}
