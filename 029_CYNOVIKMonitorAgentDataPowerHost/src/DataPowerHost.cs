/*
 * Hosts the DataPower monitor agent as a Windows service. On start, Init reads the JSON settings
 * file and upgrades it with Core.RefreshToLatestVersion, writing it back only when the serialized
 * form changed. It then copies the settings into the inherited settings, builds Core from them and
 * starts a web service host for ServiceApi. OnStop stops that Core, so Init must have run first.
 * SetEnvironment edits the settings file alone and touches no running instance.
 */
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.MonitorAgent.DataPower;
using CYNOVIK.MonitorAgent.DataPower.Models;
using CYNOVIK.MonitorAgent.DataPower.Models.Settings;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Configuration;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.DataPowerHost
{
    public partial class DataPowerHost : MonitorAgentHostServiceBase
    {
        /// <summary>
        /// Assigned only in Init, and OnStop calls Stop on it, so it stays null until Init gets
        /// past environment verification.
        /// </summary>
        private Core _core;
        private IContainer components = null;

        /// <summary>
        /// Public Constructor for WindowsService.
        /// - Put all of your Initialization code here.
        /// </summary>
        public DataPowerHost() : base("DataPower", typeof(ServiceApi), new ExtendedServiceSettings())
        {
            this.InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                LogInformation("Init", null);
                VerifyIfSettingsFileExists("SettingsFile");
                var settings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                var serviceVersion = settings.Version;
                // Serializing before and after the upgrade lets the file be rewritten only when
                // RefreshToLatestVersion actually changed something.
                var currentSettingsJson = JsonConvert.SerializeObject(settings);
                settings = Core.RefreshToLatestVersion(settings);
                var updatedSettingsJson = JsonConvert.SerializeObject(settings);
                if (!Strings.Compare(currentSettingsJson, updatedSettingsJson))
                {
                    ServiceApiBase.WriteToSettingsFileJson(settings);
                }

                // Core and ServiceApi below both receive _settings by reference, so the model must
                // be copied in before either is built.
                ServiceApi.UpdateServiceSettingsFromModel(ref _settings, settings);
                VerifyEnvironment();
                _core = new Core(ref _settings);
                var serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
                StartWebServiceHost(typeof(ServiceApi), serviceApi);
            }
            catch (ConfigurationErrorsException err)
            {
                // Both handlers log and rethrow, so a failure in any step leaves the service
                // unstarted.
                LogError("Failed to start the service due to a configuration error", err);
                throw err;
            }
            catch (Exception err)
            {
                LogError("Failed to start the service due to a error", err);
                throw err;
            }
        }

        /// <summary>
        /// Set the environment for the settings file
        /// </summary>
        public static void SetEnvironment(string environment)
        {
            // Read-modify-write on the settings file: only Environment changes, and the new value
            // takes effect when Init next reads the file.
            var settings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            settings.Environment = environment;
            ServiceApiBase.WriteToSettingsFileJson(settings);
        }

        protected override void OnStart(string[] args)
        {
            this.Init();
        }

        protected override void OnStop()
        {
            this._core.Stop();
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
            components = new Container();
        }
    }
}
