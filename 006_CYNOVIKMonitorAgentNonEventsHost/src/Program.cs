using System;
using System.ServiceProcess;
using System.Linq;

namespace CYNOVIK.MonitorAgent.NonEventsHost
{
	public static class Service
	{
		static void Main(string[] args)
		{
			// When started by the service control manager, UserInteractive is false; otherwise the
			// host runs in the console for testing.
			if (!Environment.UserInteractive)
			{
				// Startup service
				ServiceBase[] ServicesToRun = new ServiceBase[] { new NonEventHosts() };
				ServiceBase.Run(ServicesToRun);
			}
			else
			{
				// In console mode
				try
				{
					NonEventHosts ServiceModule = null;
					
					Console.WriteLine("CYNOVIK.MonitorAgent.NonEvents");

					Console.WriteLine("In console mode");

					// Any argument means a settings update only: the service is not started, so
					// ServiceModule stays null.
					if (args != null && args.Count() > 0)
					{
						var prefix = "/setenvironment=";
						var length = prefix.Length;
						foreach (var arg in args)
						{
							// The switch is matched case-insensitively, and quotes are stripped
							// from its value, e.g. /SetEnvironment="Test" stores Test.
							if (arg.ToLower().Contains(prefix))
							{
								NonEventHosts.SetEnvironment(arg.Substring(length).Replace("\"", ""));
								Console.WriteLine("Updated Environment to " + arg.Substring(length).Replace("\"", ""));
							}
						}
					}
					else
					{
						Console.Write("Starting the service... ");

						ServiceModule = new NonEventHosts();
						ServiceModule.Init();
						
						Console.Write("OK!\r\n");
					}

					Console.WriteLine("Press any key to quit");
					Console.ReadKey(true);

					if (ServiceModule != null)
						ServiceModule.Stop();
				}
				catch (Exception ex)
				{
					Console.WriteLine("");
					Console.WriteLine("Unhandled exception thrown: ");
					Console.Error.WriteLine(ex.ToString());
					Console.WriteLine("Press any key to quit");
					Console.ReadKey(true);

					// Rethrow exception.  This ensures the exit code for the console process
					// is non-zero if and only if this application unexpectedly throws an exception,
					// which the default runtime exception handler will print to the console.
					throw;
				}
			}
		}
	}
}
