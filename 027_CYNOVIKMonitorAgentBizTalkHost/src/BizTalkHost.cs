/*
 * Runs as a Windows service that, on start, reads a JSON settings model, upgrades it to the latest
 * version, copies it into the service settings and builds a BizTalk.Core from them. The settings
 * file is rewritten only when the upgrade changes its version. OnStop depends on Init having
 * created _core. Init logs any startup error and then rethrows it.
 */
using System;
using System.Configuration;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.MonitorAgent.BizTalk.Models;

namespace CYNOVIK.MonitorAgent.BizTalkHost
{
    public class BizTalkHost : SimpleServiceBase
    {
        BizTalk.Core _core;
        IServiceSettings _settings;
        private System.ComponentModel.IContainer components = null;

        public BizTalkHost()
            : base("BizTalk")
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                // _settings is set first so the loggers in the catch blocks have a service name if
                // a later step fails.
                _settings = new ExtendedServiceSettings() { ServiceName = this.ServiceName };

                var loadedSettings = CYNOVIK.Libraries.ServiceApi.ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                // The version read from disk is kept so the file is written back only when
                // RefreshToLatestVersion changed it.
                string originalLoadedVersion = loadedSettings.Version;

                loadedSettings = BizTalk.Core.RefreshToLatestVersion(loadedSettings);

                if (originalLoadedVersion != loadedSettings.Version)
                {
                    CYNOVIK.Libraries.ServiceApi.ServiceApiBase.WriteToSettingsFileJson(loadedSettings);
                }

                // _settings is passed by ref, so the call may replace it, and Core then receives
                // the updated reference.
                BizTalk.ServiceApi.UpdateServiceSettingsFromModel(ref _settings, loadedSettings);
                _core = new BizTalk.Core(ref _settings);
            }
            catch (ConfigurationErrorsException err)
            {
                Log4NetLogger logger = new Log4NetLogger(ref _settings, null);
                logger.LogError("Failed to start the service due to a configuration error", err);
                // A bare throw keeps the original stack trace and lets service start fail.
                throw;
            }
            catch (Exception err)
            {
                Log4NetLogger logger = new Log4NetLogger(ref _settings, null);
                logger.LogError("Failed to start the service due to an error", err);
                throw;
            }
        }

        public static void SetEnvironment(string environment)
        {
            // The whole model is read and written back, so settings other than Environment are
            // kept.
            var settings = CYNOVIK.Libraries.ServiceApi.ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            settings.Environment = environment;
            CYNOVIK.Libraries.ServiceApi.ServiceApiBase.WriteToSettingsFileJson(settings);
        }

        #region Service Start/Stop Handling

        protected override void OnStart(string[] args)
        {
            this.Init();
        }

        protected override void OnStop()
        {
            _core.Stop();
        }

        #endregion

        #region Generated Code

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

        #endregion
    }
}
