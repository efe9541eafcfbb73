/*
 * Runs the queue agent's host either as a Windows service or, when started from a console, as a
 * plain process that stops on a key press. Init reads the JSON settings file into a SettingsModel,
 * copies it into the inherited _settings, and only then builds the ServiceApi around those same
 * settings and starts the web service host for it.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using CYNOVIK.Libraries.MonitorAgents.Core;
using CYNOVIK.MonitorAgent.WMQ.Models;
using VALRITO.Libraries.Service.Models;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;

namespace CYNOVIK.MonitorAgent.WMQHost
{
    /// <summary>
    /// Hosts the IBM MQ agent's web API, shaped like the other queue agents' hosts.
    /// </summary>
    public class WMQHost : MonitorAgentHostServiceBase
    {
        public WMQHost()
            : base("WMQ", typeof(WMQ.ServiceApi), new ServiceSettings())
        {
        }

        public override void Init()
        {
            try
            {
                LogInformation("Init");

                VerifyIfSettingsFileExists("SettingsFile");
                var oSettings = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();
                // The model is copied into _settings before the ServiceApi is built, because the
                // ServiceApi receives that same settings object by reference.
                WMQ.ServiceApi.UpdateServiceSettingsFromModel(ref _settings, oSettings);

                VerifyEnvironment();

                var serviceApiInstance = new WMQ.ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
                StartWebServiceHost(typeof(WMQ.ServiceApi), serviceApiInstance);
            }
            catch (ConfigurationErrorsException err)
            {
                LogError("Failed to start the service due to a configuration error", err);
                // The failure is logged, then rethrown so the caller of Init still sees it; the
                // general catch below does the same for every other exception.
                throw;
            }
            catch (Exception err)
            {
                LogError("Failed to start the service due to a error", err);
                throw;
            }
        }
    }

    public static class Service
    {
        private static void Main(string[] args)
        {
            // A non-interactive process was started by the service control manager, so
            // ServiceBase.Run hands the host to it. Otherwise Init is called directly in the
            // console.
            if (!Environment.UserInteractive)
            {
                ServiceBase.Run(new ServiceBase[] { new WMQHost() });
            }
            else
            {
                Console.WriteLine("CYNOVIK.MonitorAgent.WMQ");
                var host = new WMQHost();
                host.Init();
                Console.WriteLine("Press any key to quit");
                Console.ReadKey(true);
                // Stop is called here because no service controller is present to stop the host.
                host.Stop();
            }
        }
    }
}
