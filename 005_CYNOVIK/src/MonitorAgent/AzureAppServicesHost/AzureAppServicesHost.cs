/*
 * Runs as a Windows service that loads settings from a JSON settings file when it starts, hands
 * them to a Core instance, and stops that Core when the service stops. Init creates settings that
 * carry the service name, copies the loaded model into them, and only then constructs Core.
 * Failures in Init are logged and rethrown, so start-up does not continue past them.
 */
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.AzureAppServices;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using System;
using System.Configuration;
using SettingsModel = CYNOVIK.MonitorAgent.AzureAppServices.Models.SettingsModel;

namespace CYNOVIK.MonitorAgent.AzureAppServicesHost
{
    public partial class AzureAppServicesHost : SimpleServiceBase
    {
        #region Initializing

        public AzureAppServicesHost() : base("Azure App Services")
        {
            InitializeComponent();
        }

        private Core _core;
        private IServiceSettings _settings;

        public override void Init()
        {
            try
            {
                this._settings = new ExtendedServiceSettings
                {
                    ServiceName = ServiceName
                };
                var config =ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                // The settings are passed by reference, so this update may replace the settings
                // object that Core later receives.
                ServiceApi.UpdateServiceSettingsFromModel(ref _settings, config);
                this._core = new Core(ref _settings);
            }
            catch (ConfigurationErrorsException ex)
            {
                var logger = new Log4NetLogger(ref _settings, null);
                logger.LogError("Failed to start the service due to a configuration error", ex);
                throw;
            }
            catch (Exception ex)
            {
                var logger = new Log4NetLogger(ref _settings, null);
                logger.LogError("Failed to start the service due to a error", ex);
                throw;
            }

        }
        #endregion

        protected override void OnStart(string[] args)
        {
            Init();
        }

        protected override void OnStop()
        {
            // Uses the Core that Init created during OnStart.
            _core.Stop();
        }
    }
}
