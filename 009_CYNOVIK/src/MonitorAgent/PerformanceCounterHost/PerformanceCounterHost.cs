/*
 * Runs a performance counter monitor agent as a Windows service on top of
 * MonitorAgentHostServiceBase. Init logs, checks the environment and settings file, builds the
 * ServiceApi from the version, connection, user and settings the base class holds, then serves
 * that instance through a web service host. Any failure is logged as fatal and rethrown, so the
 * service does not start half-initialised.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using CYNOVIK.Libraries.MonitorAgents.Core;
using VALRITO.Models.Generic.Diagnostics;

namespace CYNOVIK.MonitorAgent.PerformanceCounterHost
{
    public class PerformanceCounterHost : MonitorAgentHostServiceBase
    {
        private IContainer components;

        #region Constructors

        /// <summary>
        /// The base receives a display name and the API type it hosts; InitializeComponent then
        /// creates the container that Dispose releases.
        /// </summary>
        public PerformanceCounterHost() : base("Performace Counter", typeof(PerformanceCounter.ServiceApi))
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        public override void Init()
        {
            try
            {
                Log("Init");

                VerifyEnvironment();

                // Checked before the API is built, so a missing settings file stops Init before
                // any web service host is started.
                VerifyIfSettingsFileExists("SettingsFile");

                // Connection and settings go by ref, so the API can replace the host's own fields
                // and both then share the new values.
                PerformanceCounter.ServiceApi monitoringAgentApi = new PerformanceCounter.ServiceApi(
                    _version,
                    ref _apiConnection,
                    _currentUser,
                    ref _settings
                );

                StartWebServiceHost(typeof(CYNOVIK.MonitorAgent.PerformanceCounter.ServiceApi),monitoringAgentApi);
            }
            catch (ConfigurationErrorsException confE)
            {
                Log(confE.ToString(), LogLevel.Fatal);
                throw confE;
            }
            catch (Exception ex)
            {
                Log(ex.ToString(), LogLevel.Fatal);
                // Only general errors reach the Windows event log, under the configured service
                // name; configuration errors are only written to the agent log.
                EventLog.WriteEntry(_settings.ServiceName, ex.ToString(), EventLogEntryType.Error);
                throw ex;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}
