/*
 * Program entry point that chooses between console mode and Windows service mode from the first
 * command-line argument. With "/c" it builds the listener, loads its settings and blocks in Listen
 * on the calling thread, logging any exception. With "/?" it prints usage. With no arguments it
 * passes a configured AuditLogListenerService to the service control manager through
 * ServiceBase.Run.
 */
using EVREREN.Integration.Common.Extensions;
using EVREREN.Integration.Common.Logging;
using AuditLogListener.Listeners;
using System;

namespace AuditLogListener
{
  using System.ServiceProcess;

  [ServiceProcessDescription("RSA Archer Audit Log Listener Service")]
  internal class AuditLogListenerController
  {
    private static void Main(string[] args)
    {
      EVRERENLogger.Debug("Running Audit Log Listener");

      if ((args != null) && (args.Length >= 1)) {
        
        switch (args[0]) {
          case "/?":
            Console.WriteLine("usage AuditLogListener [/c]");
            Console.WriteLine("/c - runs in console mode");
            return;
          case "/c":
            break;
          default:
            // Any other first argument ends the program without running anything or printing
            // usage.
            return;
        }

        EVRERENLogger.Debug("Console Mode requested");
        var listener = new AuditLogListener.Listeners.AuditLogListener();

        try {
          listener.Init();
          // Listen blocks while receiving, so console mode runs until the listener loop ends on an
          // error or the process is killed.
          listener.Listen();
        }
        catch (Exception ex) {
          EVRERENLogger.Error("Exception was caught: " + ex.Unwind());
        }
      }
      else {
        EVRERENLogger.Info("Service Mode requested");
        var servicesToRun = new ServiceBase[] {
                                  new AuditLogListenerService
                                    {
                                      // This name and the event log source match the ServiceName
                                      // that the installer registers.
                                      ServiceName = "AuditLogListenerService",
                                      CanStop = true,
                                      CanShutdown = true,
                                      CanPauseAndContinue = true,
                                      CanHandlePowerEvent = false,
                                      AutoLog = true,
                                      EventLog = { Source = "AuditLogListenerService" }
                                    }
                            };

        ServiceBase.Run(servicesToRun);
      }
    }
  }
}
