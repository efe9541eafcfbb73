/*
 * Serves as the program entry point, which picks a mode. When not run interactively it runs
 * LogFileEventsHost under the service control manager. From a console, arguments are only used to
 * update the stored environment. With no arguments the host is built and started through Init, and
 * it stops after a key press.
 */
using CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings;
using System;
using System.Linq;

namespace CYNOVIK.MonitorAgent.LogFileEventsHost
{
    public class Service
    {
        /// <summary>
        /// Entry point of application.
        /// </summary>

        static void Main(string[] args)
        {
            // UserInteractive is false when the process was started as a service.
            if (!Environment.UserInteractive)
            {
                var ServicesToRun = new System.ServiceProcess.ServiceBase[] { new LogFileEventsHost() };
                System.ServiceProcess.ServiceBase.Run(ServicesToRun);
            }
            else
            {
                try
                {
                    LogFileEventsHost serviceHost = null;
                    Console.WriteLine("CYNOVIK.MonitorAgent.LogFileEvents");

                    Console.WriteLine("In console mode");
                    // With arguments the host is never created, so serviceHost stays null and the
                    // later Stop is skipped.
                    if (args != null && args.Count() > 0)
                    {
                        var environmentParamLength = "/setenvironment=".Length;
                        foreach (var sent in args)
                        {
                            // The flag is matched case-insensitively, but a fixed-length prefix is
                            // cut from the original argument and its quotes are removed. For
                            // example, /setenvironment="Prod" yields Prod.
                            if (sent.ToLower().Contains("/setenvironment="))
                            {
                                LogFileEventsHost.SetEnvironment(sent.Substring(environmentParamLength).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + sent.Substring(environmentParamLength).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");

                        serviceHost = new LogFileEventsHost();
                        serviceHost.Init();

                        Console.Write("OK!\r\n");
                    }
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    // stop our service.
                    serviceHost?.Stop();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(ex.ToString());

                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    // The original exception is rethrown after the user has pressed a key.
                    throw;
                }
            }
        }
    }
}
