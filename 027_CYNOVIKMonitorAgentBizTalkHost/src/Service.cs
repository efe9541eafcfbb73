using System;
using System.ServiceProcess;
using System.Linq;

namespace CYNOVIK.MonitorAgent.BizTalkHost
{
    public static class Service
    {
        private static void Main(string[] args)
        {
            // If not running interactively, assume we're a service
            if (!Environment.UserInteractive)
            {
                // More than one user Service may run within the same process. To add
                // another service to this process, change the following line to
                // create a second service object.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new BizTalkHost() };
                // Blocks until every service in the array has stopped.
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                try
                {
                    // We're running from a console window, this is a special case for debug and maintenance purposes
                    var host = default(BizTalkHost);

                    // Write out a start up message
                    Console.WriteLine("CYNOVIK.MonitorAgent.BizTalk");
                    Console.WriteLine("In console mode");

                    // Check to see if we have any arguments being passed if so we will use them in place of the standard behaviour
                    if (args != null && args.Count() > 0)
                    {
                        const string keyPrefix = "/setenvironment=";

                        // Each matching argument rewrites the settings file, so the last one wins.
                        foreach (var setting in args)
                        {
                            // Matching ignores case, so "/SetEnvironment=Test" also counts.
                            if (setting.ToLower().Contains(keyPrefix))
                            {
                                // Everything after the prefix length becomes the environment with
                                // double quotes stripped, so "/setenvironment=\"Test\"" gives
                                // Test.
                                BizTalkHost.SetEnvironment(setting.Substring(keyPrefix.Length).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + setting.Substring(keyPrefix.Length).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");

                        host = new BizTalkHost();
                        host.Init();
                        Console.Write("OK!\r\n");
                    }

                    // Wait for a key press before quitting
                    Console.WriteLine("Press any key to quit");
                    // Keeps the console host running until a key is pressed.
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
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);
                    // Rethrown only after a key press so the message stays readable before the
                    // process ends.
                    throw;
                }
            }
        }
    }
}
