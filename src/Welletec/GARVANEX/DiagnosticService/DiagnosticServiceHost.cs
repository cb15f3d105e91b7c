/*
 * Hosts the diagnostic actor system as a Windows service through Topshelf. Main configures the
 * service and hands control to HostFactory.Run, which calls the nested class's Start and Stop on
 * lifecycle events. Start creates the actor system and Stop terminates it, so pausing tears the
 * system down and continuing builds a new one instead of suspending it.
 */
using Topshelf;
using System;

namespace Welletec.GARVANEX.DiagnosticService
{
    public class DiagnosticServiceHost
    {
        static void Main(string[] args)
        {
            HostFactory.Run(x =>
            {
                x.Service<Diagnosticervice>(s =>
                {
                    s.ConstructUsing(n => new Diagnosticervice() );
                    s.WhenStarted(service => service.Start());
                    s.WhenContinued(service => service.Start());
                    s.WhenStopped(service => service.Stop());
                    s.WhenPaused(service => service.Stop());
                    s.WhenShutdown(service => service.Stop());
                });
                // The handler is empty, so exceptions that Topshelf reports are not logged here.
                x.OnException(exp => { });
                x.SetStartTimeout(new TimeSpan(hours:0, minutes: 1, seconds: 0));
                x.SetStopTimeout(new TimeSpan(hours: 0, minutes: 2, seconds: 0));
                x.RunAsLocalSystem();
                x.StartAutomatically();
                x.EnablePauseAndContinue();
                x.EnableShutdown();
                x.SetServiceName("WelletecGARVANEXDiagnostic");
                x.SetDisplayName("АСКОН. Сервис сбора диагностической информации ПО АСКОН");
                x.SetDescription("Собирает диагностическую информацию (лог-файлы, дампы памяти и др.).");
                // Recovery acts only when the process crashes, not after a normal stop.
                x.EnableServiceRecovery(r => {
                    r.OnCrashOnly();
                    r.RestartService(2); //первая ошибка через 2 минуты
                    r.RestartService(2); //вторая ошибка через 2 минуты
                    r.RestartService(2); //третья ошибка через 2 минуты
                    r.SetResetPeriod(1); //сброс счетчика - 1 день
                });
                
            });
        }

     

        public class Diagnosticervice
        {
            public void Start()
            {
                DiagnosticServiceSystem.CreateActorSystem();
                DiagnosticServiceSystem.Logger.Info("Служба диагностики запущена");
            }
            public void Stop()
            {
                // Wait blocks until termination completes, which has to fit within the two-minute
                // stop timeout set in Main.
                DiagnosticServiceSystem.actorSystem.Terminate().Wait();
            }
        } 
    }
}
