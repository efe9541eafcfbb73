/*
 * Runs the monitoring core as a Windows service. On start, Init builds extended settings from the
 * service name and the connection string in App.config, with debug output on. It then passes them
 * by ref to a new Core, and OnStop stops that Core.
 */
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.Service.MonitoringServiceHost
{
    /// <summary>
    /// The Monitoring Service as a Windows service: its settings from App.config, then the Core.
    /// </summary>
    public class MonitoringServiceHost : SimpleServiceBase
    {
        private CYNOVIK.Service.MonitoringService.Core c;

        private IServiceSettings settings;

        public MonitoringServiceHost() : base("Gallerel Monitoring Service")
        {
        }

        public override void Init()
        {
            // The settings are kept as IServiceSettings so that the field itself can be passed by
            // ref to the Core constructor.
            this.settings = new CYNOVIK.Service.MonitoringService.Models.ExtendedServiceSettings()
            {
                ServiceName = "Gallerel Monitoring Service",
                ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["GallerelConfigDatabase"].ConnectionString,
                EnableDebugOutput = true,
            };

            c = new CYNOVIK.Service.MonitoringService.Core(ref settings);
        }

        protected override void OnStart(string[] args)
        {
            Init();
        }

        protected override void OnStop()
        {
            c.Stop();
        }
    }
}
