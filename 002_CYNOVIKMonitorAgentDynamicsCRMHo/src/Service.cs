/*
 * Chooses how the host runs. Outside an interactive session it hands a DynamicsCRMHost to the
 * service control manager. In a console with arguments, it rewrites the stored environment for
 * each "/setenvironment=" argument and never starts the host. Without arguments it builds the
 * host, calls Init directly, waits for a key, then stops it.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.DynamicsCRMHost
{
    public static class Service
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (!Environment.UserInteractive)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new DynamicsCRMHost()
                };
                ServiceBase.Run(ServicesToRun);
            }
            else // Service is running in an interactive mode
            {
                try
                {
                    DynamicsCRMHost ServiceToRun = null;
                    Console.WriteLine("IM.MonitorAgent.DynamicsCRM");
                    Console.WriteLine("In console mode");

                    if (args != null && args.Count() > 0)
                    {
                        // The prefix length skips the marker, so "/setenvironment=\"Prod\"" gives
                        // 16 and, after removing quotes, "Prod". The match ignores case, but the
                        // value is cut from the original argument and keeps its casing.
                        var prefix = ("/setenvironment=").Length;
                        foreach (string arg in args)
                        {
                            if (arg.ToLower().Contains("/setenvironment="))
                            {
                                DynamicsCRMHost.SetEnvironment(arg.Substring(prefix).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + arg.Substring(prefix).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");
                        ServiceToRun = new DynamicsCRMHost();
                        // Normally executed when onstart() is executed.
                        ServiceToRun.Init();
                        Console.Write("OK!\r\n");
                    }

                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    // Shutdown all services, etc given by OnStop();
                    if (ServiceToRun != null)
                    {
                        // ServiceBase.Stop runs OnStop, which stops the core. ServiceToRun is
                        // still null when the program only set environments.
                        ServiceToRun.Stop();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(e.ToString());
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    // The error is shown and a key is awaited before rethrowing, so the console
                    // does not close before the message can be read.
                    throw;
                }
            }
        }
    }
}
