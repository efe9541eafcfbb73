using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Libraries.Service.Models;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.DynamicsCRM;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using System;
using System.Configuration;

namespace CYNOVIK.MonitorAgent.DynamicsCRMHost
{

    public partial class DynamicsCRMHost : SimpleServiceBase
    {
        private Core _core = null;
        private IServiceSettings _settings = null;

        public DynamicsCRMHost() : base("Dynamics CRM")
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                // Debug and Environment are read before the version upgrade, and each call reads
                // the settings file again.
                this._settings = new ExtendedServiceSettings()
                {
                    ServiceName = ServiceName,
                    EnableDebugOutput = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Debug,
                    Environment = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Environment,
                    DefaultCacheTime = 10
                };
                var tempSettings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                var settings = (ExtendedServiceSettings)_settings;
                var oldVersion = tempSettings.Version;
                tempSettings = Core.RefreashToLatestVersion(tempSettings);
                // The file is rewritten only when the upgrade changed the version, so an
                // up-to-date file is left untouched.
                if (oldVersion != tempSettings.Version)
                {
                    ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(tempSettings);
                }

                // Must run before Core is built, because Core receives these settings.
                Core.UpdateServiceSettingsFromModel(ref settings, tempSettings);

                _core = new Core(ref _settings);
            }
            catch (ConfigurationErrorsException ex)
            {
                // Errors are logged here and then rethrown, so a failed Init also fails the
                // service start.
                Log4NetLogger log = new Log4NetLogger(ref this._settings, null);
                log.LogError(string.Format("Failed to start the service due to a configuration error"), ex);

                throw;
            }
            catch (Exception ex)
            {
                Log4NetLogger log = new Log4NetLogger(ref this._settings, null);
                log.LogError(string.Format("Failed to start the service due to a error"), ex);

                throw;
            }
        }

        public static void SetEnvironment(string environment)
        {
            var tempSettings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            // Upgraded before editing so the saved file always has the latest layout.
            tempSettings = Core.RefreashToLatestVersion(tempSettings);

            tempSettings.Environment = environment;

            ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(tempSettings);
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
        /// </summary>
        /// <param name="args">Data passed by the start command.</param>
        protected override void OnStart(string[] args)
        {
            Init();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the Service Control Manager (SCM). Specifies actions to take when a service stops running.
        /// </summary>
        protected override void OnStop()
        {
            _core.Stop();
        }
    }
}
