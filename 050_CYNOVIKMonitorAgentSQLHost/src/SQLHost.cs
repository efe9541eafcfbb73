/*
 * Hosts the SQL monitoring agent as a Windows service built on MonitorAgentHostServiceBase. Init
 * checks the environment and that the settings file exists, then builds a ServiceApi from the base
 * class's version, connection, user and settings fields and starts a web service host for it.
 * SetEnvironment only rewrites the settings file and is called from the console entry point
 * without starting the host.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.MonitorAgent.SQL;
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

namespace CYNOVIK.MonitorAgent.SQLHost
{
    public partial class SQLHost : MonitorAgentHostServiceBase
    {
        /// <summary>
        /// The service name matches the one ProjectInstaller registers, so the installed service
        /// and this host agree.
        /// </summary>
        public SQLHost() : base("CYNOVIK.SQLMonitoringWindowsHost", typeof(ServiceApi), new CYNOVIK.MonitorAgent.SQL.Models.ExtendedServiceSettings())
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                LogInformation("Init");

                // Verify environment and manditory files
                VerifyEnvironment();
                VerifyIfSettingsFileExists("SettingsFile");

                var serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
                StartWebServiceHost(typeof(ServiceApi), serviceApi);
            }
            catch (ConfigurationErrorsException e)
            {
                LogError("Failed to start the service due to a configuration error", e);
                // Both handlers log and rethrow with the original stack, so a failed start still
                // surfaces to the caller.
                throw;
            }
            catch (Exception e)
            {
                LogError("Failed to start the service due to a error", e);
                throw;
            }
        }

        internal static void SetEnvironment(string environment)
        {
            // Set new Environment in settings file
            var settings = CYNOVIK.Libraries.ServiceApi.ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
            settings.Environment = environment;
            CYNOVIK.Libraries.ServiceApi.ServiceApiBase.WriteToSettingsFileJson(settings);
        }
    }
}
