/*
 * Hosts the message-queue monitor agent as a Windows service. The constructor passes a display
 * name, the ServiceApi type and settings read from the JSON settings file to the base host. Init
 * checks the settings file and the environment, and saves the file back if ServiceApi reports a
 * newer version. It then enables TLS protocols and starts a web service host around a new
 * ServiceApi, which is built from the version, connection, user and settings fields shared with
 * the base class. SetEnvironment lets the console entry point rewrite the environment value
 * without starting anything.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Models;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using System;
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.MonitorAgent.MessageQueue;
using CYNOVIK.MonitorAgent.MessageQueue.Models;
using System.ServiceProcess;
using System.Net;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;

namespace CYNOVIK.MonitorAgent.MessageQueueHost
{
    public class MessageQueueHost : MonitorAgentHostServiceBase
    {
        #region Variables

        private ServiceController serviceController1;
        private System.ComponentModel.IContainer components = null;

        #endregion Variables

        #region Constructors

        /// <summary>
        /// The settings file is read twice, once for Debug and once for Environment, before the
        /// base constructor runs, so any failure reading it surfaces here rather than inside Init.
        /// </summary>
        public MessageQueueHost()
            : base("Message Queue", typeof(ServiceApi), new ServiceSettings() { EnableDebugOutput = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Debug, Environment = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Environment })
        {
            InitializeComponent();
        }

        #endregion Constructors

        #region Init

        /// <summary>
        /// Init the service and start the host
        /// </summary>
        public override void Init()
        {
            try
            {
                LogInformation(string.Format("Starting up Monitor Agent {0}", _settings.ServiceName), null);
                VerifyIfSettingsFileExists("SettingsFile");
                VerifyEnvironment();
                // check for any settings file upgrade
                var settingsFile = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                // The version is captured before the refresh so the file is rewritten only when
                // the refresh actually changed it; equal versions leave the file untouched.
                var oldVersion = settingsFile.Version;
                settingsFile = ServiceApi.RefreshToLatestVersion(settingsFile);
                if (oldVersion != settingsFile.Version)
                {
                    ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(settingsFile);
                }
                // Set to support TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // _apiConnection and _settings are passed by ref, so ServiceApi can replace the
                // instances held in the base host's fields.
                ServiceApi serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
                StartWebServiceHost(typeof(ServiceApi), (IBaseContract)serviceApi);
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // Both handlers log and then rethrow, so the service runtime or the console caller
                // still sees the startup failure.
                LogError("Failed to start the service due to a configuration error", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                LogError("Failed to start the service due to a error", ex);
                throw ex;
            }
        }

        #endregion Init

        #region Functions

        /// <summary>
        /// Set the environment for settings.json
        /// </summary>
        /// <param name="environment"></param>
        public static void SetEnvironment(string environment)
        {
            // This is a read-modify-write of the whole settings model, so every other field is
            // written back with the value just read.
            var settings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            settings.Environment = environment;
            ServiceApiBase.WriteToSettingsFileJson<SettingsModel>(settings);
        }

        #endregion Functions

        #region Component

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only when disposing is true, while the base class is
            // always given its chance to clean up.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceController1 = new ServiceController();
        }

        #endregion Component
    }
}
