/*
 * Runs the logging host either under the Windows service controller or, when started
 * interactively, as a console program. In console mode Main calls Init directly and then waits
 * until the console control handler signals TerminationRequestedEvent. The handler then waits on
 * TerminationCompletedEvent until Main has stopped the service, so the stop finishes before the
 * handler returns.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace CYNOVIK.Service.LoggingServiceHost
{
    public static class Service
    {
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            /// <summary>
            /// Values 3 and 4 are not console control codes, so logoff and shutdown need their
            /// explicit 5 and 6.
            /// </summary>
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        public delegate bool HandlerRoutine(CtrlTypes CtrlType);

        static readonly ManualResetEvent TerminationRequestedEvent = new ManualResetEvent(false);
        static readonly ManualResetEvent TerminationCompletedEvent = new ManualResetEvent(false);

        // Kept referenced so the native callback is not garbage collected.
        static HandlerRoutine consoleCtrlHandler;

        [DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);

        /// <summary>
        ///     Implements the main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // A non-interactive start comes from the service control manager; ServiceBase.Run
            // blocks there and reaches Init through OnStart.
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(new ServiceBase[] { new LoggingServiceHost() });
                return;
            }

            consoleCtrlHandler = ConsoleCtrlCheck;
            SetConsoleCtrlHandler(consoleCtrlHandler, true);

            try
            {
                LoggingServiceHost service = null;

                Console.WriteLine("Gallerel Logging Service {0}", Assembly.GetExecutingAssembly().GetName().Version);
                Console.WriteLine("In console mode");

                Console.Write("Starting the service... ");

                service = new LoggingServiceHost();
                // Console mode skips OnStart and calls Init itself; Stop later runs OnStop through
                // ServiceBase.
                service.Init();

                Console.WriteLine("OK!");
                Console.WriteLine("Press CTRL+C, CTRL+BREAK or suppress the application to exit");

                TerminationRequestedEvent.WaitOne();

                Console.Write("Stopping the service... ");

                service?.Stop();

                Console.WriteLine("OK!");

                // Releases the control handler blocked on TerminationCompletedEvent, which may
                // then return.
                TerminationCompletedEvent.Set();
            }
            catch (Exception ex)
            {
                Console.WriteLine("");
                Console.WriteLine("Unhandled exception thrown: ");
                Console.Error.WriteLine(ex.ToString());
                Console.WriteLine("Press any key to quit");
                Console.ReadKey(true);
                throw;
            }
        }

        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            switch (ctrlType)
            {
                case CtrlTypes.CTRL_C_EVENT:
                case CtrlTypes.CTRL_BREAK_EVENT:
                case CtrlTypes.CTRL_CLOSE_EVENT:
                case CtrlTypes.CTRL_LOGOFF_EVENT:
                case CtrlTypes.CTRL_SHUTDOWN_EVENT:
                    TerminationRequestedEvent.Set();
                    break;
            }

            // The system calls this handler on its own thread, so blocking here holds the process
            // open while Main stops the service. Returning true marks the event handled.
            TerminationCompletedEvent.WaitOne();

            return true;
        }
    }
}
