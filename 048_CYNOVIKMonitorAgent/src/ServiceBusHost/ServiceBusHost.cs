/*
 * Runs the service API as a Windows service. Main hands one ServiceBusHost to the service control
 * manager. The constructor gives the base class a display name, the API type, and debug and
 * environment values read from the JSON settings file. Init checks the environment and the
 * settings file, then creates the API object and starts a web service host for it. Any error in
 * Init is logged and rethrown, so startup fails.
 */
namespace CYNOVIK.MonitorAgent.ServiceBusHost
{
    using System;
    using System.ComponentModel;
    using CYNOVIK.Libraries.ServiceApi;
    using CYNOVIK.Libraries.MonitorAgents.Core;
    using CYNOVIK.MonitorAgent.MessageQueue.Models;
    using CYNOVIK.MonitorAgent.MessageQueue;
    using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
    using System.Configuration;
    using System.ServiceProcess;
    using VALRITO.Libraries.Service.Models;
    using VALRITO.Libraries.Service.Contracts;
    using CYNOVIK.Libraries.Contracts.ServiceContracts;

    public class ServiceBusHost : MonitorAgentHostServiceBase
    {
        private IContainer components = null;

        /// <summary>
        /// Each property triggers its own read of the settings file, so the JSON is parsed twice.
        /// </summary>
        public ServiceBusHost() : base("Service Bus", typeof(ServiceApi), new ServiceSettings()
        {
            EnableDebugOutput = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Debug,
            Environment = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>().Environment
        })
        {
            this.InitializeComponent();
        }

        public override void Init()
        {
            try
            {
                this.LogInformation("Init");

                this.VerifyEnvironment();
                // These checks run before the API is built, so a bad environment or a missing
                // settings file stops Init before any host starts.
                this.VerifyIfSettingsFileExists("SettingsFile");


                // Because _apiConnection and _settings are passed by ref, the API can replace
                // these base-class fields for the host as well.
                ServiceApi serviceApi = new ServiceApi(_version,ref _apiConnection, _currentUser, ref _settings);
                this.StartWebServiceHost(typeof(ServiceApi), serviceApi as IBaseContract);


            }
            catch (ConfigurationErrorsException ex)
            {
                this.LogError("Failed to start the service due to a configuration error", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                this.LogError("Failed to start the service due to a error", ex);
                throw ex;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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

    static class Service
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]{new ServiceBusHost()};

            ServiceBase.Run(ServicesToRun);
        }
    }
}
