/*
 * Holds the diagnostic service's process-wide Akka.NET actor system, along with a shared NLog
 * logger and an agent identifier. CreateActorSystem parses an inline HOCON configuration that
 * turns on remoting and verbose debug logging. It then creates the system named DiagnosticSystem
 * and starts a DiagnosticSupervisor actor under it. The actorSystem field stays null until
 * CreateActorSystem has run, so any use of it must come after that call.
 */
using System;
 using System.IO;
 using System.IO.Compression;
 using System.Xml.Serialization;
 using Welletec.GARVANEX.DiagnosticService.Common;
 using Akka;
 using Akka.Actor;
 using Akka.Configuration;
 using Akka.Util.Internal;
 using Microsoft.Win32;
 using Microsoft.Deployment.WindowsInstaller;
 using SDInfoMini;

namespace Welletec.GARVANEX.DiagnosticService
{
    public static class DiagnosticServiceSystem
    {
        public static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        
        public static ActorSystem actorSystem;

         public static void CreateActorSystem()
         {
             // The endpoint is localhost on port 7086 with frames up to 31457280 bytes (30 MiB).
             actorSystem = ActorSystem.Create("DiagnosticSystem", 
                 ConfigurationFactory.ParseString(
                     @"
                akka 
                { 
                    stdout-loglevel = DEBUG
                    loglevel = DEBUG
                    log-config-on-start = on
                    loggers = [""Akka.Logger.NLog.NLogLogger, Akka.Logger.NLog""]
                    actor.provider = remote
                    remote 
                    {
                        dot-netty.tcp 
                        {
                            maximum-frame-size = 31457280b
                            hostname = localhost
                            port = 7086    
                        }
                    }
                    actor
                    {
                        debug 
                        {
                            receive = on # log any received message
                            autoreceive= on # log automatically received messages, e.g. PoisonPill
                            lifecycle = on # log actor lifecycle changes
                            event-stream = on # log subscription changes for Akka.NET event stream
                            unhandled = on # log unhandled messages sent to actors
                        }
                    }
                }"));
             actorSystem.ActorOf(Props.Create(() => new DiagnosticSupervisor()),"DiagnosticSupervisor");
         }

        /// <summary>
        /// Set during type initialization together with the other static fields, no later than the
        /// first access to one of them. The fallback passed to GetLocalMachine is a new GUID in D
        /// format, upper-cased: 36 characters, such as 0F8FAD5B-D9CB-469F-A165-70867728950E.
        /// </summary>
        public static string AgentId = RegistryData.GetLocalMachine("AgentSupervisor", Guid.NewGuid().ToString("D").ToUpper(),
                RegistryValueKind.String, "")
            .ToString();

    }
}
