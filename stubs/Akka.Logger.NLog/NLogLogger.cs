// Stand-in for Akka.Logger.NLog (not served here): the logger actor that the actor-system configs
// name, forwarding Akka's log events to NLog under the name of their source.
using Akka.Actor;
using Akka.Event;
using NLog;

namespace Akka.Logger.NLog
{
    public class NLogLogger : ReceiveActor
    {
        public NLogLogger()
        {
            Receive<LogEvent>(e => LogManager.GetLogger(e.LogSource ?? "Akka").Log(Level(e.LogLevel()), e.Cause, "{0}", e.Message));
            Receive<InitializeLogger>(_ => Sender.Tell(new LoggerInitialized()));
        }

        private static global::NLog.LogLevel Level(Event.LogLevel level)
        {
            switch (level)
            {
                case Event.LogLevel.DebugLevel: return global::NLog.LogLevel.Debug;
                case Event.LogLevel.InfoLevel: return global::NLog.LogLevel.Info;
                case Event.LogLevel.WarningLevel: return global::NLog.LogLevel.Warn;
                default: return global::NLog.LogLevel.Error;
            }
        }
    }
}
