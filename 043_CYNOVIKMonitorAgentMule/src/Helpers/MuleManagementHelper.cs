/*
 * Sends management requests over HTTP to one Mule instance and turns the JSON replies into model
 * lists or success flags. Each instance builds an ApiConnectionManager from the MuleObject's
 * address and tags its log lines with a correlation id. The static helpers split
 * "server/application" strings and look up a server by name in the settings list. RestartServer
 * ties these together by finding the server, building a temporary helper and posting a restart.
 */
using VALRITO.Libraries.Api;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.Mule.Models;
using CYNOVIK.MonitorAgent.Mule.Models.Data;
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.Mule.Helpers
{
    public class MuleManagementHelper
    {
        /// <summary>
        /// A single logger is shared by every instance and by the static methods.
        /// </summary>
        private static ILog log = LogManager.GetLogger("IM Monitor Agent - Mule (ManagementHelper)");
        /// <summary>
        /// Prefixed to each log line, so all calls made through one helper can be grouped in the
        /// log.
        /// </summary>
        private Guid correlationId;
        private ApiConnectionManager apiConnectionManager;

        public MuleManagementHelper(Guid correlationId, MuleObject mule)
        {
            this.correlationId = correlationId;
            // The MuleObject must not be null, because its Address is read here.
            apiConnectionManager = new ApiConnectionManager(mule.Address, "1337");
        }

        public List<MuleApplication> GetApplications()
        {
            log.Debug($"{correlationId} GetApplications()");
            // The path is relative to the Mule address. The reply's status code is not read here,
            // and whatever Body holds goes to the deserializer.
            var r = apiConnectionManager.GetRequest("applications");
            List<MuleApplication> apps = JsonConvert.DeserializeObject<List<MuleApplication>>(r.Body);
            return apps;
        }

        public List<MuleEndPoint> GetEndPoints(string applicationName)
        {
            log.Debug($"{correlationId} GetEndPoints()");
            // The name is inserted into the path as given, so "app1" becomes
            // "application/app1/endpoints".
            ApiResponse r = apiConnectionManager.GetRequest($"application/{applicationName}/endpoints");
            List<MuleEndPoint> endPoints = JsonConvert.DeserializeObject<List<MuleEndPoint>>(r.Body);
            return endPoints;
        }

        public List<MuleConnector> GetConnectors(string applicationName)
        {
            log.Debug($"{correlationId} GetConnectors()");
            ApiResponse r = apiConnectionManager.GetRequest($"application/{applicationName}/connectors");
            List<MuleConnector> connectors = JsonConvert.DeserializeObject<List<MuleConnector>>(r.Body);
            return connectors;
        }

        internal List<MuelFlow> GetFlows(string applicationName)
        {
            log.Debug($"{correlationId} GetFlows()");
            ApiResponse r = apiConnectionManager.GetRequest($"application/{applicationName}/flows");
            List<MuelFlow> flows = JsonConvert.DeserializeObject<List<MuelFlow>>(r.Body);
            return flows;
        }

        public bool StartApplication(string applicationName)
        {
            log.Info($"{correlationId} Start Application {applicationName}");
            // The POST has an empty body. Only 200 OK counts as success, so a reply such as 204 No
            // Content returns false.
            var r = apiConnectionManager.PostRequest($"application/{applicationName}/start", "");
            return r.StatusCode == HttpStatusCode.OK;
        }

        public bool StopApplication(string applicationName)
        {
            log.Info($"{correlationId} Stop Application {applicationName}");
            var r = apiConnectionManager.PostRequest($"application/{applicationName}/stop", "");
            return r.StatusCode == HttpStatusCode.OK;
        }

        public bool ConnectEndPoint(string applicationName, string endPointName)
        {
            log.Info($"{correlationId} Connect Endpoint {applicationName}");
            var r = apiConnectionManager.PostRequest($"application/{applicationName}/endpoint/{endPointName}/connect", "");
            return r.StatusCode == HttpStatusCode.OK;
        }

        public bool DisconnectEndPoint(string applicationName, string endPointName)
        {
            log.Info($"{correlationId} Disconnect Endpoint {applicationName}");
            var r = apiConnectionManager.PostRequest($"application/{applicationName}/endpoint/{endPointName}/disconnect", "");
            return r.StatusCode == HttpStatusCode.OK;
        }

        public bool StartConnector(string applicationName, string connectorName)
        {
            log.Info($"{correlationId} Start Connector {applicationName}");
            var r = apiConnectionManager.PostRequest($"application/{applicationName}/connector/{connectorName}/start", "");
            return r.StatusCode == HttpStatusCode.OK;
        }

        public bool StopConnector(string applicationName, string connectorName)
        {
            log.Info($"{correlationId} Stop Connector {applicationName}");
            var r = apiConnectionManager.PostRequest($"application/{applicationName}/connector/{connectorName}/stop", "");
            return r.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Restarts the server named by the resource through its management interface, as
        /// ManagementHelper.RestartServer does over SSH. Success is logged, any other reply is logged
        /// in full.
        /// </summary>
        public static void RestartServer(string server, ExtendedServiceSettings settings)
        {
            // The server is matched by exact Name in settings.Mules.
            var mule = getMuleInstance(server, settings);
            var helper = new MuleManagementHelper(Guid.NewGuid(), mule);
            log.Info($"{helper.correlationId} Restart Server {server}");
            var r = helper.apiConnectionManager.PostRequest("restart", "");
            if (r.StatusCode == HttpStatusCode.OK)
            {
                log.Info(String.Format("Mule Server {0} restarted", server));
            }
            else
            {
                log.Error(String.Format("Problem when restarting Mule Server {0}, Result: {1}", server, r.Body));
            }
        }

        /// <summary>
        /// Returns the text after the first "/", trimmed, so "srv1/ app1" gives "app1" and "a/b/c"
        /// gives "b/c". Input without "/" comes back unchanged, and null stays null.
        /// </summary>
        internal static string GetApplicatioName(string application)
        {
            var applicationName = application;

            if (application != null)
            {
                var index = application.IndexOf("/");// Seprator is a "/" between Servername and application
                if (index != -1)
                {
                    applicationName = application.Substring(index + 1).Trim();
                }
            }

            return applicationName;
        }

        /// <summary>
        /// Returns the text before the first "/", trimmed, so "srv1 /app1" gives "srv1". Input
        /// without "/" comes back unchanged, and null stays null.
        /// </summary>
        internal static string GetServerName(string application)
        {
            var serverName = application;
            if (application != null)
            {
                var index = application.IndexOf("/");// Seprator is a "/" between Servername and application
                if (index != -1)
                {
                    serverName = application.Substring(0, index).Trim();
                }
            }

            return serverName;
        }
        
        private static MuleObject getMuleInstanceFromApplication(string application, ExtendedServiceSettings settings)
        {
            var serverName = GetServerName(application);
            var mule = getMuleInstance(serverName, settings);
            return mule;
        }

        private static MuleObject getMuleInstance(string serverName, ExtendedServiceSettings settings)
        {
            // List.Find compares names with case-sensitive equality and returns the first match,
            // or null when none matches.
            return settings.Mules.Find(s => s.Name == serverName);
        }
    }
}
