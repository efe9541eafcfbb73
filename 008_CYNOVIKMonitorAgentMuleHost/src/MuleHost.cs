/*
 * Hosts the Mule monitor as a Windows service: Init builds service settings, fills them from a
 * JSON settings model, then creates a Core with them. OnStart runs Init and OnStop stops the Core.
 * SetEnvironment rewrites one value in that same settings file.
 */
using System.Configuration;


namespace CYNOVIK.MonitorAgent.MuleHost
{
    using System;
    using System.ServiceProcess;

    using VALRITO.Libraries.Service;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.Loggers;
    using VALRITO.Libraries.Service.Models;

    using CYNOVIK.MonitorAgent.Mule;
    using CYNOVIK.MonitorAgent.Mule.Models;
    using CYNOVIK.Libraries.ServiceApi;

    public class MuleHost : SimpleServiceBase
    {
        private Core _core;

        private IServiceSettings _settings;

        public MuleHost() : base("Mule")
        {
            this.InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                this._settings = new ExtendedServiceSettings { ServiceName = ServiceName };
                var settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

                var extendedSettings = (ExtendedServiceSettings)this._settings;
                // Copies the values read from the JSON model into the extended settings object,
                // which _settings also points to.
                ServiceApi.UpdateServiceSettingsFromModel(ref extendedSettings, settingsModel);

                // Core must be created last, after _settings holds the values from the model.
                _core = new Core(ref _settings);
            }
            catch (ConfigurationErrorsException ex)
            {
                var logger = new Log4NetLogger(ref _settings, null);
                logger.LogError("Failed to start the service due to a configuration error", ex);
                // Rethrowing after logging lets the start fail instead of running without a Core.
                throw;
            }
            catch (Exception ex)
            {
                var logger = new Log4NetLogger(ref _settings, null);
                logger.LogError("Failed to start the service due to a error", ex);
                throw;
            }
        }

        public static void SetEnvironment(string environment)
        {
            var settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            // Only Environment changes; every other value is written back as it was read.
            settingsModel.Environment = environment;
            ServiceApiBase.WriteToSettingsFileJson(settingsModel);
        }

        protected override void OnStart(string[] args)
        {
            this.Init();
        }

        protected override void OnStop()
        {
            // Relies on Init having created _core beforehand.
            this._core.Stop();
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
