/*
 * Entry point that runs as a Windows service or as a console program. When not user-interactive,
 * the service control manager runs one SQLHost. In a console, arguments are only scanned for
 * /setenvironment= values, which rewrite the settings file without starting the host. With no
 * arguments, the host is initialized and runs until a key is pressed.
 */
using System;
using System.ServiceProcess;
using CYNOVIK.MonitorAgent.SQL;

namespace CYNOVIK.MonitorAgent.SQLHost
{
    public static class Service
    {
        static void Main(string[] args)
        {
            // Check Runtype
            if (!Environment.UserInteractive)
            {
                // Windows service
                var servicesToRun = new ServiceBase[] {new SQLHost()};
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                try
                {
                    SQLHost monitorAgent = null;
                    Console.WriteLine("CYNOVIK.MonitorAgent.SQL");
                    Console.WriteLine("In console mode");

                    if (args != null && args.Length > 0)
                    {
                        // The prefix length slices the value off a matching argument, e.g.
                        // /setenvironment="Test" gives "Test" after Substring(16), then Test once
                        // quotes are removed.
                        var lenEnv = "/setenvironment=".Length;
                        foreach (var arg in args)
                        {
                            if (arg.ToLower().Contains("/setenvironment="))
                            {
                                SQLHost.SetEnvironment(arg.Substring(lenEnv).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + arg.Substring(lenEnv).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");
                        monitorAgent = new SQLHost();
                        monitorAgent.Init();
                        Console.Write("OK!\r\n");
                    }

                    // When arguments were given, monitorAgent stays null, so the null-conditional
                    // Stop after the key press does nothing.
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);

                    // Shutdown
                    monitorAgent?.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(e.ToString());
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true);
                    // The exception is rethrown after the key press, so the process still ends
                    // with the original error.
                    throw;
                }
            }
        }
    }
}
