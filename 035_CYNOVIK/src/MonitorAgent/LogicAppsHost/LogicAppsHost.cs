namespace CYNOVIK.MonitorAgent.LogicAppsHost
{
    using VALRITO.Libraries.Service;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.Loggers;
    using CYNOVIK.Libraries.ServiceApi;
    using CYNOVIK.MonitorAgent.LogicApps;
    using CYNOVIK.MonitorAgent.LogicApps.Models;
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.ServiceProcess;

    /// <summary>
    /// The Status service host.
    /// </summary>
    public class LogicAppsHost : SimpleServiceBase
    {
        // Private variables
        private Core _core;
        private ExtendedServiceSettings _extendedSettings;
        private IServiceSettings _settings;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        public LogicAppsHost()
            : base("Logic Apps")
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialize the service.
        /// </summary>
        /// <exception cref="System.AggregateException">
        /// </exception>
        public override void Init()
        {
            try
            {
                // Create settings
                _extendedSettings = new ExtendedServiceSettings()
                    {
                        ServiceName = this.ServiceName
                    };
                // _settings refers to the same instance as _extendedSettings here; the core and
                // the loggers receive it through the interface.
                _settings = _extendedSettings;

                // Read and check the version of the settings file
                var fileSettings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                // The version is captured before upgrading, so comparing it afterwards decides
                // whether to rewrite the file. A file already at the latest version is left
                // untouched.
                var version = fileSettings.Version;
                fileSettings = Core.RefreashToLatestVersion(fileSettings);
                // save the refreashed version to the file
                if (version != fileSettings.Version)
                {
                    ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(fileSettings);
                }

                // Configure the service settings
                ServiceApi.UpdateServiceSettingsFromModel(ref _extendedSettings, fileSettings);

                // Create the core
                _core = new Core(ref _settings);
            }
            catch (ConfigurationErrorsException cex)
            {
                // Logs with whatever settings exist so far, then rethrows so the start is reported
                // as failed. The configuration-error catch differs from the general one only in
                // its message.
                ILog logger = new Log4NetLogger(ref _settings);
                logger.LogError("Failed to start the service due to a configuration error", cex);
                throw;
            }
            catch (Exception ex)
            {
                ILog logger = new Log4NetLogger(ref _settings);
                logger.LogError("Failed to start the service due to a error", ex);
                throw;
            }
        }

        /// <summary>
        /// Set the environment for local debugging.
        /// </summary>
        /// <param name="environment">
        /// The environment.
        /// </param>
        public static void SetEnvironment(string environment)
        {
            // Read-modify-write of the whole settings file: only Environment changes, and every
            // other value is written back as read.
            var settings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            settings.Environment = environment;
            ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(settings);
        }

        /// <summary>
        /// The on start.
        /// </summary>
        /// <param name="args">
        /// The args.
        /// </param>
        protected override void OnStart(string[] args)
        {
            // Setup runs on start rather than in the constructor, so settings-file problems
            // surface as a failed start.
            Init();
        }

        /// <summary>
        /// The on stop.
        /// </summary>
        protected override void OnStop()
        {
            _core.Stop();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
