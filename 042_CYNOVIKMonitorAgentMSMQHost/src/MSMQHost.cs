/*
 * Runs the MSMQ monitor agent as a Windows service. Main passes one MSMQHost to ServiceBase.Run.
 * Init checks the environment and the SettingsFile setting, then builds a ServiceApi from fields
 * shared with the base class and hosts it as a web service. Any failure is logged and rethrown.
 */
using CYNOVIK.Libraries.MonitorAgents.Core;
using VALRITO.Models.Generic.Diagnostics;
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;

namespace CYNOVIK.MonitorAgent.MSMQHost
{
    public partial class MSMQHost : MonitorAgentHostServiceBase
    {
        public MSMQHost() : base("MSMQ", typeof(MSMQ.ServiceApi))
        {
            InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                Log("Init", LogLevel.Debug);
                VerifyEnvironment();
                VerifyIfSettingsFileExists("SettingsFile");

                // Because _apiConnection and _settings are passed by ref, the ServiceApi
                // constructor can reassign the host's own fields.
                MSMQ.ServiceApi serviceApi = new MSMQ.ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
                StartWebServiceHost(typeof(MSMQ.ServiceApi), serviceApi);
            }
            catch (ConfigurationErrorsException ce)
            {
                Log(ce.ToString(), LogLevel.Error);
                throw ce;
            }
            catch (Exception e)
            {
                // Only errors that are not configuration errors also go to the event log, under
                // the configured service name.
                Log(e.ToString(), LogLevel.Error);
                EventLog.WriteEntry(_settings.ServiceName, e.ToString(), EventLogEntryType.Error);
                throw e;
            }
        }
    }

    internal static class Service
    {
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new MSMQHost() });
        }
    }
}
