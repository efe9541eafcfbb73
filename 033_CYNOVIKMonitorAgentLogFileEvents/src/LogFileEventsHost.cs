/*
 * Runs the Log File Events monitor agent as a hosted service. The constructor passes the agent
 * name, the API type and settings read from the JSON settings file to the base host. Init checks
 * the settings file and environment, upgrades the settings model to its latest version, and writes
 * it back only when the version changed. It then builds the API object from the host's shared
 * fields and starts the web service host with it. SetEnvironment changes just the stored
 * environment.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using VALRITO.Libraries.Service.Models;

namespace CYNOVIK.MonitorAgent.LogFileEventsHost
{
    public class LogFileEventsHost : MonitorAgentHostServiceBase
    {

        private ServiceController serviceController1;

        private IContainer components = null;

        /// <summary>
        /// The settings file is read once for each property, so Debug and Environment come from two
        /// separate reads.
        /// </summary>
        public LogFileEventsHost() : base("Log File Events", typeof(LogFileEvents.ServiceApi),
            new ServiceSettings
            {
                EnableDebugOutput = ServiceApiBase.ReadFromSettingsFileJson<LogFileEvents.Models.Settings.SettingsModel>().Debug,
                Environment = ServiceApiBase.ReadFromSettingsFileJson<LogFileEvents.Models.Settings.SettingsModel>().Environment
            })
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                // Logged before the checks, so a failed start still shows which service was
                // starting.
                LogInformation($"Starting up Monitor Agent {_settings.ServiceName}");

                this.VerifyIfSettingsFileExists("SettingsFile");
                this.VerifyEnvironment();

                var setting = ServiceApiBase.ReadFromSettingsFileJson<LogFileEvents.Models.Settings.SettingsModel>();
                var versionBefore = setting.Version;
                setting = LogFileEvents.Core.RefreshToLatestVersion(setting);
                // Comparing versions before writing leaves an up-to-date settings file untouched.
                if (versionBefore != setting.Version)
                     ServiceApiBase.WriteToSettingsFileJson<LogFileEvents.Models.Settings.SettingsModel>(setting);

                LogFileEvents.ServiceApi eventsApi =
                    new LogFileEvents.ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);

                StartWebServiceHost(typeof(LogFileEvents.ServiceApi), eventsApi as IBaseContract);
            }
            catch (System.Configuration.ConfigurationErrorsException cex)
            {
                LogError("Failed to start the service due to a configuration error", cex);

                // Rethrown after logging so the caller sees the start as failed.
                throw cex;
            }
            catch (Exception e)
            {
                LogError("Failed to start the service due to a error", e);
                throw e;
            }
        }

        public static void SetEnvironment(string environment)
        {
            // This reads, changes and writes the whole model, so every other setting is written
            // back as it was read.
            var setting = ServiceApiBase.ReadFromSettingsFileJson<LogFileEvents.Models.Settings.SettingsModel>();
            setting.Environment = environment;
            ServiceApiBase.WriteToSettingsFileJson<LogFileEvents.Models.Settings.SettingsModel>(setting);
        }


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
            this.serviceController1 = new System.ServiceProcess.ServiceController();
        }
    }
}
