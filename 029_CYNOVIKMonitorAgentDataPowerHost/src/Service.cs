/*
 * Runs DataPowerHost under the service control manager when the process is not interactive, and
 * otherwise as a console program. In console mode, any arguments switch it to settings editing:
 * each /setenvironment= argument is written to the settings file, and the service is not started.
 * With no arguments it calls Init directly, waits for a key, then stops the service.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.DataPowerHost
{
    public static class Service
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            // Used when executing the process from service manager
            if (!Environment.UserInteractive)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new DataPowerHost()
                };
                ServiceBase.Run(ServicesToRun);
            }
            // Used for debugging service in console mode
            else
            {
                try
                {
                    DataPowerHost service = null;
                    Console.WriteLine("IM.MonitorAgent.DataPower");
                    Console.WriteLine("In console mode");

                    //Set Environment if necessary
                    if (args != null && args.Count() > 0)
                    {
                        // The prefix length is where the value begins: for /setenvironment="Test"
                        // the substring is "Test", and removing the double quotes leaves Test.
                        int length = "/setenvironment=".Length;
                        foreach (string arg in args)
                        {
                            // Matching lowercases the argument, so the prefix is accepted in any
                            // letter case, but the value keeps its own case.
                            if (arg.ToLower().Contains("/setenvironment="))
                            {
                                DataPowerHost.SetEnvironment(arg.Substring(length).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + arg.Substring(length).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");
                        service = new DataPowerHost();
                        service.Init();
                        Console.Write("OK!\r\n");
                    }

                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    //Stop the service and dispose wcf
                    if (service != null)
                    {
                        // The service variable stays null on the settings-editing path, so Stop
                        // runs only when Init was called. ServiceBase.Stop leads to OnStop, which
                        // stops Core.
                        service.Stop();
                    }
                }
                catch (Exception err)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(err.ToString());
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    // After the message and keypress, the exception is rethrown with its stack
                    // intact and ends the process unhandled.
                    throw;
                }
            }
        }
    }
}
