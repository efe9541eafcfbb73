using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.PerformanceCounterHost
{
    static class Service
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new PerformanceCounterHost()
			};
            // Hands the host to the service control manager and blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
