using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.WindowsServer;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.WindowsServerHost
{
    /// <summary>
    /// The Windows Server agent as a service: reads the settings file, brought to the latest
    /// version, into the settings and starts the agent's Core with them.
    /// </summary>
    public class WindowsServerHost : SimpleServiceBase
    {
        private Core _core;
        private IServiceSettings _settings;

        public WindowsServerHost() : base("Windows Server")
        {
        }

        public override void Init()
        {
            var settings = new ExtendedServiceSettings { ServiceName = ServiceName };
            Core.UpdateServiceSettingsFromModel(ref settings, Core.RefreshToLatestVersion(ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>()));
            _settings = settings;
            _core = new Core(ref _settings);
        }

        protected override void OnStart(string[] args)
        {
            Init();
        }

        protected override void OnStop()
        {
            _core.Stop();
        }
    }
}
