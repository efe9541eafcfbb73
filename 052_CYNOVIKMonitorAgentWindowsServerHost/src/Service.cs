using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.WindowsServerHost
{
    static class Service
    {
        /// <summary>
        /// The main entry point for the Windows Server agent service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new WindowsServerHost() });
        }
    }
}
