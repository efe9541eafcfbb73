/*
 * Starts the logging host either under the service control manager or, when run interactively, as
 * a console program. In console mode, a native console control handler and two manual-reset events
 * coordinate shutdown. The handler sets the request event, Main wakes, stops the host and sets the
 * completion event. Only then does the handler return, so the process closes after the host has
 * stopped.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Gallerel.Service.LoggingServiceHost
{
    public static class Service
    {
        /// <summary>
        /// The values follow the Win32 console control codes: 3 and 4 are skipped, so the last two
        /// members are 5 and 6.
        /// </summary>
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        private static readonly ManualResetEvent TerminationRequestedEvent = new ManualResetEvent(false);
        private static readonly ManualResetEvent TerminationCompletedEvent = new ManualResetEvent(false);
        /// <summary>
        /// The delegate is kept in a static field so that it is not garbage collected while native
        /// code holds it as the registered handler.
        /// </summary>
        private static readonly HandlerRoutine ConsoleCtrlHandler = ConsoleCtrlCheck;

        public delegate bool HandlerRoutine(CtrlTypes CtrlType);
        [System.Runtime.InteropServices.DllImport("Kernel32", EntryPoint = "SetConsoleCtrlHandler")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

        private static void Main(string[] args)
        {
	    // A start by the service control manager is non-interactive, and a run from a console
	    // takes the else branch.
	    if (!Environment.UserInteractive)
	    {
		// running as service
		ServiceBase.Run(new ServiceBase[] { new LoggingServiceHost() });
	    }
	    else
	    {
		SetConsoleCtrlHandler(ConsoleCtrlHandler, true);

		try
		{
		    LoggingServiceHost svc = null;

		    Console.WriteLine("Gallerel Logging Service {0}", Assembly.GetExecutingAssembly().GetName().Version);
		    Console.WriteLine("In console mode");
		    Console.Write("Starting the service... ");

		    // Start service
		    svc = new LoggingServiceHost();
		    svc.Init();

		    Console.WriteLine("OK!");
		    Console.WriteLine("Press CTRL+C, CTRL+BREAK or suppress the application to exit");
		    // Blocks until ConsoleCtrlCheck sets the request event.
		    TerminationRequestedEvent.WaitOne();
		    Console.Write("Stopping the service... ");

		    // Stop service
		    if (svc != null)
			svc.Stop();

		    Console.WriteLine("OK!");
		    // Releases the control handler, which is still blocked waiting on this event.
		    TerminationCompletedEvent.Set();
		}
		catch (Exception err)
		{
		    Console.WriteLine("");
		    Console.WriteLine("Unhandled exception thrown: ");
		    Console.Error.WriteLine(err.ToString());
		    Console.WriteLine("Press any key to quit");
		    Console.ReadKey(true);

		    // Rethrows after the key press, so the original exception still ends the process.
		    throw;
		}
	    }
        }

        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            switch (ctrlType)
            {
                case CtrlTypes.CTRL_C_EVENT:
                    TerminationRequestedEvent.Set();
                    break;
                case CtrlTypes.CTRL_BREAK_EVENT:
                    TerminationRequestedEvent.Set();
                    break;
                case CtrlTypes.CTRL_CLOSE_EVENT:
                    TerminationRequestedEvent.Set();
                    break;
                case CtrlTypes.CTRL_LOGOFF_EVENT:
                case CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    TerminationRequestedEvent.Set();
                    break;
            }
            
            // Wait the service closed before closing him self
            TerminationCompletedEvent.WaitOne(); 

            return true;
        }
    }
}
