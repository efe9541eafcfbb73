using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.AzureAppServicesHost
{
    static class Service
    {
        /// <summary>
        /// The main entry point for the WindowsHost Service application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AzureAppServicesHost()
            };
            // Blocks until the service stops. This works only when the Service Control Manager
            // launches the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
