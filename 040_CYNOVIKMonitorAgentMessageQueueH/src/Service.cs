/*
 * Entry point that picks service or console mode. When not interactive, the service runtime runs a
 * single MessageQueueHost. Interactively, arguments only update the environment in the settings
 * file. With no arguments, the host is created and initialised directly, then kept alive until a
 * key is pressed and stopped. Console-mode exceptions are printed and held on screen before being
 * rethrown.
 */
using CYNOVIK.MonitorAgent.MessageQueueHost;
using System;
using System.Linq;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.MessageQueueHost
{
    /// <summary>
    /// This class encapsulates the logic to start the service
    /// </summary>
    public class Service
    {
        #region Start the Service

        /// <summary>
        /// Runs the service (or at least starts it)
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                // run the service via the service base
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new MessageQueueHost()
                };
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                try
                {
                    MessageQueueHost host = null;
                    Console.WriteLine("CYNOVIK.MonitorAgent.MessageQueue");
                    Console.WriteLine("In console mode");
                    // With any arguments no host is created, so host stays null and the later Stop
                    // call is skipped.
                    if (args != null && args.Count() > 0)
                    {
                        string key = "/setenvironment=";
                        int keySize = key.Length;
                        for (int i = 0; i < args.Length; i++)
                        {
                            String argument = args[i];
                            // The lowered argument is matched but the value comes from the
                            // original, so casing is kept: /SetEnvironment="Prod" gives
                            // Substring(16) = "Prod" with quotes, then Prod once quotes are
                            // removed.
                            if (argument.ToLower().Contains(key))
                            {
                                MessageQueueHost.SetEnvironment(argument.Substring(keySize).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + argument.Substring(keySize).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");
                        host = new MessageQueueHost();
                        host.Init();
                        Console.Write("OK!\r\n");
                    }
                    // Pressing a key ends the program in both console paths, stopping the host
                    // only if one was started.
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);
                    if (host != null)
                    {
                        host.Stop();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(ex.ToString());
                    Console.WriteLine("The application is has stopped, press any key to close");
                    Console.ReadKey(true);
                    // A bare throw keeps the original stack trace, so the process still ends with
                    // the unhandled exception after the user has read it.
                    throw;
                }
            }
        }

        #endregion Start the Service
    }
}
