/*
 * Reports BizTalk host instances and describes send ports, receive locations and host instances
 * for the agent's actions. Host instances come from the management database through SQLConnector,
 * and each one's running state is read from its Windows service on its server. GetHosts turns
 * these into resources with a status, and Action_HostInstanceDetails finds one by the same
 * "host@server" name. The port and location actions read the BizTalk catalog through ExplorerOM
 * with the settings' connection string and return either the configuration or the tracking flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Common.Windows.Services;
using VALRITO.Models.Generic.Windows.Services;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using Application = CYNOVIK.Libraries.Contracts.DataContracts.Application;
using CYNOVIK.MonitorAgent.BizTalk.Connectors;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using Microsoft.BizTalk.ExplorerOM;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// Host instances (a host on a server, "host@server", run as the Windows service
    /// BTSSvc$host) and the details and tracking of send ports and receive locations.
    /// </summary>
    public class HostHelper : Log4NetLogger
    {
        private ExtendedServiceSettings _settings;

        public HostHelper(ref IServiceSettings settings) : base(ref settings, "HostHelper")
        {
            // Throws InvalidCastException when the settings are of any other type; the catalog
            // actions read ConnectionString from this field.
            _settings = (ExtendedServiceSettings)settings;
        }

        /// <summary>Every host instance as a resource, keyed "host@server".</summary>
        public Dictionary<string, Resource> GetHosts()
        {
            // The settings are copied into a local of the interface type because a ref argument
            // must match the parameter type exactly. Any new object the connector puts there does
            // not reach the field.
            IServiceSettings settings = _settings;
            var applications = new Dictionary<int, Application>();
            var connector = new SQLConnector(ref settings, ref applications);

            var result = new Dictionary<string, Resource>();
            foreach (var host in connector.SelectHostAndHostInstancesInformation())
            {
                // Each host instance triggers its own enumeration of all the services on its
                // server.
                GetHostRunningState(host);

                var resource = new Resource
                {
                    Name = string.Format("{0}@{1}", host.Host, host.Server),
                    Description = host.Description,
                    ApplicationId = 0,
                    CategoryId = BizTalkCategories.HostInstance
                };

                // Disabled is checked before the running state, so a disabled instance whose
                // service runs is still a Warning. A null IsRunning ends as Unknown.
                if (host.IsDisabled)
                {
                    resource.StatusCode = ResourceStatusCode.Warning;
                    resource.LogText = "Host instance is disabled";
                }
                else if (host.IsRunning == true)
                {
                    resource.StatusCode = ResourceStatusCode.Ok;
                    resource.LogText = "Started";
                }
                else if (host.IsRunning == false)
                {
                    resource.StatusCode = ResourceStatusCode.Error;
                    resource.LogText = "Host instance is stopped";
                }
                else
                {
                    resource.StatusCode = ResourceStatusCode.Unknown;
                    resource.LogText = "Host instance state is unknown";
                }

                // Indexing instead of Add means a repeated host@server keeps the last row rather
                // than throwing.
                result[resource.Name] = resource;
            }
            return result;
        }

        /// <summary>The host instances that run now.</summary>
        public Dictionary<string, Resource> GetRunningHosts()
        {
            // Only Ok counts, so a disabled instance is left out even when its service runs, and
            // so is one whose state could not be read.
            return GetHosts().Where(h => h.Value.StatusCode == ResourceStatusCode.Ok).ToDictionary(h => h.Key, h => h.Value);
        }

        /// <summary>Sets IsRunning from the host instance's Windows service (the one the "Host Instance" start and stop act on); null when it cannot be read.</summary>
        public void GetHostRunningState(BizTalkServiceHost host)
        {
            try
            {
                // The service name is compared without regard to case. First throws when no such
                // service exists, and the catch turns that into an unknown state, the same as any
                // other failure.
                var service = WindowsServices.GetAll(host.Server).First(s => string.Equals(s.ServiceName, string.Format("BTSSvc${0}", host.Host), StringComparison.OrdinalIgnoreCase));
                // Any status other than Running counts as stopped, which GetHosts reports as an
                // Error unless the instance is disabled.
                host.IsRunning = service.Status == WindowsServiceStatus.Running;
            }
            catch (Exception ex)
            {
                host.IsRunning = null;
                LogDebug(string.Format("Could not read the state of host instance {0}@{1}: {2}", host.Host, host.Server, ex.Message));
            }
        }

        /// <summary>"Details" gives the send port's configuration, "Tracking" its tracking flags.</summary>
        public PropertyObject Action_SendPortDetails(string applicationName, string action, string resourceName)
        {
            // The catalog is opened for each call and disposed when the action ends.
            using (var catalog = new BtsCatalogExplorer { ConnectionString = _settings.ConnectionString })
            {
                var sendPort = catalog.Applications[applicationName].SendPorts[resourceName];
                if (sendPort == null)
                {
                    throw new ArgumentException(string.Format("Send port '{0}' was not found in application '{1}'", resourceName, applicationName));
                }

                // The action is compared with exact case; any other action, null included, returns
                // the details.
                if (action == "Tracking")
                {
                    // Both names are the send port's own, and IsSend is set here but not in the
                    // receive location's tracking.
                    var tracking = new Tracking { Name = sendPort.Name, PortName = sendPort.Name, IsTwoWay = sendPort.IsTwoWay, IsSend = true };
                    PortHelper.ParseTracking(sendPort.Tracking.ToString(), ref tracking);
                    return tracking;
                }

                var details = new Details { Name = "Send Port details", Description = sendPort.Description };
                details.Properties.Add(new PropertyObject { Name = "Application", Value = applicationName });
                PortHelper.GetSendPortConfiguration(sendPort, details.Properties);
                return details;
            }
        }

        /// <summary>"Details" gives the receive location's configuration, "Tracking" the tracking flags of its receive port.</summary>
        public PropertyObject Action_ReceiveLocationDetails(string applicationName, string action, string resourceName)
        {
            using (var catalog = new BtsCatalogExplorer { ConnectionString = _settings.ConnectionString })
            {
                // Takes the first receive port of the application that has a location with this
                // name, so a name used under two ports resolves to the earlier port.
                var receivePort = catalog.Applications[applicationName].ReceivePorts.Cast<ReceivePort>()
                    .FirstOrDefault(rp => rp.ReceiveLocations[resourceName] != null);
                if (receivePort == null)
                {
                    throw new ArgumentException(string.Format("Receive location '{0}' was not found in application '{1}'", resourceName, applicationName));
                }
                var receiveLocation = receivePort.ReceiveLocations[resourceName];

                if (action == "Tracking")
                {
                    // Tracking belongs to the receive port, so the flags and the list of location
                    // names cover the whole port, not just the one location.
                    var tracking = new Tracking
                    {
                        Name = receiveLocation.Name,
                        PortName = receivePort.Name,
                        IsTwoWay = receivePort.IsTwoWay,
                        ReceiveLocations = receivePort.ReceiveLocations.Cast<ReceiveLocation>().Select(rl => (object)rl.Name).ToList()
                    };
                    PortHelper.ParseTracking(receivePort.Tracking.ToString(), ref tracking);
                    return tracking;
                }

                // Properties come in this order: application, receive port, enabled, address, then
                // the location's configuration from PortHelper.
                var details = new Details { Name = "Receive Location details", Description = receiveLocation.Description };
                details.Properties.Add(new PropertyObject { Name = "Application", Value = applicationName });
                details.Properties.Add(new PropertyObject { Name = "Receive Port", Value = receivePort.Name });
                details.Properties.Add(new PropertyObject { Name = "Enabled", Value = receiveLocation.Enable.ToString() });
                details.Properties.Add(new PropertyObject { Name = "Address", Value = receiveLocation.Address });
                PortHelper.GetReceiveLocationConfiguration(receiveLocation, details.Properties);
                return details;
            }
        }

        /// <summary>The host instance "host@server" as the management database and its service show it.</summary>
        public PropertyObject Action_HostInstanceDetails(string resourceName)
        {
            IServiceSettings settings = _settings;
            var applications = new Dictionary<int, Application>();
            var connector = new SQLConnector(ref settings, ref applications);

            // Matches the exact, case-sensitive "host@server" string that GetHosts builds, so a
            // resource name taken from there finds its instance again.
            var host = connector.SelectHostAndHostInstancesInformation()
                .FirstOrDefault(h => string.Format("{0}@{1}", h.Host, h.Server) == resourceName);
            if (host == null)
            {
                throw new ArgumentException(string.Format("Host instance '{0}' was not found", resourceName));
            }
            // The running state is read fresh for each call; a state that cannot be read shows as
            // Unknown below.
            GetHostRunningState(host);

            var details = new Details { Name = "Host Instance details", Description = host.Description };
            details.Properties.Add(new PropertyObject { Name = "Host", Value = host.Host });
            details.Properties.Add(new PropertyObject { Name = "Server", Value = host.Server });
            details.Properties.Add(new PropertyObject { Name = "NT Group", Value = host.NTGroupName });
            details.Properties.Add(new PropertyObject { Name = "Disabled", Value = host.IsDisabled.ToString() });
            details.Properties.Add(new PropertyObject { Name = "Running", Value = host.IsRunning.HasValue ? host.IsRunning.Value.ToString() : "Unknown" });
            return details;
        }
    }
}
