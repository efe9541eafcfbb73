using System.ServiceProcess;

namespace CYNOVIK.Service.MonitoringServiceHost
{
    /// <summary>
    /// Start of the Monitoring Service, shaped like the Logging Service host (003): the Windows
    /// service runs MonitoringServiceHost.
    /// </summary>
    public static class Service
    {
        private static void Main(string[] args)
        {
            ServiceBase.Run(new ServiceBase[] { new MonitoringServiceHost() });
        }
    }
}
