/*
 * Root supervising actor that creates one DiagnosticEventWatcher child and restarts it after each
 * failure, logging the exception.
 */
using Akka.Actor;

namespace Welletec.GARVANEX.DiagnosticService
{
    public class DiagnosticSupervisor : ReceiveActor
    {
        public DiagnosticSupervisor()
        {
            Context.ActorOf(Props.Create<DiagnosticEventWatcher>(() => new DiagnosticEventWatcher()), "DiagnosticEventWatcher");
        }

        /// <summary>
        /// A retry count of -1 with no time window puts no limit on restarts. OneForOne restarts
        /// only the child that failed.
        /// </summary>
        protected override SupervisorStrategy SupervisorStrategy()
        {
            //наблюдаем всегда, сколько бы ошибок не произошло
            return new OneForOneStrategy(-1, null, ex =>
            {
                DiagnosticServiceSystem.Logger.Error($"Служба перезапущена, причина: {ex.Message}\r\n{ex.StackTrace}");
                return Directive.Restart;
            });
        }
    }
}
