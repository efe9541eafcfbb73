using System;
using System.Linq;
using System.ServiceProcess;
using System.Configuration.Install;

namespace CYNOVIK.MonitorAgent.LogicAppsHost
{
    /// <summary>
    /// Class is a runnable executable for both service an console
    /// </summary>
    static class Service
    {
        /// <summary>
        /// Startup code.  When a user runs the console or a service starts the service
        /// this code is ran
        /// NOTE: for a service, code is in LogicAppsHost.cs under the OnStart() method
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                try
                {
                    LogicAppsHost host = null;
                    Console.WriteLine("CYNOVIK.MonitorAgent.LogicApps");
                    Console.WriteLine("In console mode");
                    // With arguments the agent is never started; the process only saves settings
                    // and then waits for a key.
                    if (args != null && args.Count() > 0)
                    {
                        // The value is taken from the prefix length, so the Substring below
                        // assumes the argument starts with the prefix; the match is
                        // case-insensitive and only checks that the prefix appears somewhere.
                        var setEnvStart = "/setenvironment=".Length;
                        foreach (string arg in args)
                        {
                            if (arg.ToLower().Contains("/setenvironment="))
                            {
                                // Quotes are stripped, so /setenvironment="X" and
                                // /setenvironment=X store the same value. Every matching argument
                                // is applied in order, so the last one wins.
                                LogicAppsHost.SetEnvironment(arg.Substring(setEnvStart).Replace("\"", ""));
                                Console.WriteLine("Updated Environment to " + arg.Substring(setEnvStart).Replace("\"", ""));
                            }
                        }
                    }
                    else
                    {
                        Console.Write("Starting the service... ");
                        host = new LogicAppsHost();
                        host.Init();
                        Console.Write("OK!\r\n");
                    }

                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true); // hit a key to quit

                    // Host stays null in setting mode, so Stop is only called when Init ran.
                    if (host != null) host.Stop();
                }
                catch (Exception ex)
                {
                    // in a service nothing can run so no you'll never see these errors... 
                    // but on the off-chance that you wanted to run the service in a console to debug this catch should be important
                    Console.WriteLine("");
                    Console.WriteLine("Unhandled exception thrown: ");
                    Console.Error.WriteLine(ex.ToString());
                    Console.WriteLine("Press any key to quit");
                    Console.ReadKey(true); // hit a key to quit
                    // Rethrowing after the key press keeps the failure visible to an attached
                    // debugger.
                    throw; // this bit is important, so you *can* see this bug when it happens for debugging purposes
                }
            }
            else
            {
                // Without an interactive user the Service Control Manager owns the lifetime, and
                // startup happens in the host's OnStart.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new LogicAppsHost() };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
