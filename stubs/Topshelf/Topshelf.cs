// Stand-in for Topshelf (not served here). It runs the service in the console, as Topshelf does
// when started by hand: construct, start, wait for Ctrl+C or SIGTERM, stop, then end the process
// (exit code 0) as a stopped Windows service's process ends. Service-control settings (account,
// start mode, recovery, names) have no console meaning and are only accepted.
using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public class HostSettings { }

    public static class HostFactory
    {
        /// <summary>
        /// Topshelf's command-line verbs, such as install or uninstall, are not read from the
        /// process arguments. Every run hosts the service in the console.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.RunService();
        }
    }

    public class HostConfigurator
    {
        private Action<Exception> onException = e => { };
        private Action start, stop;
        public string ServiceName { get; private set; }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            T instance = null;
            start = () => { instance = service.Construct(new HostSettings()); service.Started(instance); };
            stop = () => service.Stopped(instance);
        }

        internal void RunService()
        {
            var ended = new ManualResetEvent(false);
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            new Thread(() => { UnixSignal.WaitAny(signals); ended.Set(); }) { IsBackground = true }.Start();
            if (!Invoke(start)) return;
            Console.WriteLine($"{ServiceName} is running; press Ctrl+C to stop.");
            ended.WaitOne();
            Invoke(stop);
            Environment.Exit(0);
        }

        private bool Invoke(Action action)
        {
            try { action(); return true; }
            catch (Exception ex) { onException(ex); return false; }
        }

        public void OnException(Action<Exception> handler) => onException = handler;
        public void SetStartTimeout(TimeSpan timeout) { }
        public void SetStopTimeout(TimeSpan timeout) { }
        public void RunAsLocalSystem() { }
        public void StartAutomatically() { }
        public void EnablePauseAndContinue() { }
        public void EnableShutdown() { }
        public void SetServiceName(string name) => ServiceName = name;
        public void SetDisplayName(string name) { }
        public void SetDescription(string description) { }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<HostSettings, T> Construct;
        internal Action<T> Started = s => { }, Stopped = s => { };

        public void ConstructUsing(Func<HostSettings, T> factory) => Construct = factory;
        public void WhenStarted(Action<T> action) => Started = action;
        public void WhenStopped(Action<T> action) => Stopped = action;
        public void WhenContinued(Action<T> action) { }
        public void WhenPaused(Action<T> action) { }
        public void WhenShutdown(Action<T> action) { }
    }

    public class ServiceRecoveryConfigurator
    {
        public void OnCrashOnly() { }
        public void RestartService(int delayInMinutes) { }
        public void SetResetPeriod(int days) { }
    }
}
