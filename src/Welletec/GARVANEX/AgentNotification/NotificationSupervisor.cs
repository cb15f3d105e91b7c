/*
 * Parent actor that creates the dispatcher as its child at construction and restarts it after any
 * failure.
 */
using Akka.Actor;

namespace Welletec.GARVANEX.AgentNotification
{
    public class NotificationSupervisor:ReceiveActor
    {

        public NotificationSupervisor()
        {
           
            Context.ActorOf(Props.Create(() => new NotificationDispather()), "NotificationDispather");

        }



        protected override SupervisorStrategy SupervisorStrategy()
        {
            // A retry limit of -1 with no time window allows unlimited restarts. Each exception is
            // logged and restarts only the failing child.
            return new OneForOneStrategy(-1,
                null,
                ex =>
                {
                    App.Logger.Info("AgentNotificator перезапущен, причина: " + ex.Message + " " + ex.StackTrace);
                    return Directive.Restart;
                }
                );
        }
    }
}
