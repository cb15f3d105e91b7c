/*
 * Root actor that creates NotificationDispather as its child and restarts any failing child after
 * logging the reason.
 */
using Akka.Actor;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class NotificationSupervisor : ReceiveActor
    {
        public NotificationSupervisor()
        {
            Context.ActorOf(Props.Create(() => new NotificationDispather()), nameof(NotificationDispather));
        }

        protected override SupervisorStrategy SupervisorStrategy()
        {
            // A retry count of -1 with a null time window allows unlimited restarts; each restart
            // runs the child's constructor again.
            return new OneForOneStrategy(-1, null,ex =>
            {
                DiagnosticNotificationControl.Model.Logger.Info("AgentNotificator перезапущен, причина: " + ex.Message + " " + ex.StackTrace);
                
                return Directive.Restart;
            });
        }
    }
}
