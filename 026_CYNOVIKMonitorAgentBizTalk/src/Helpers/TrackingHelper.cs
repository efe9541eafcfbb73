/*
 * Static helpers that each build a new SQLConnector from the given settings, run one port or
 * orchestration query and return its list unchanged.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Connectors;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    public static class TrackingHelper
    {
        public static List<BizTalkSendPort> GetSendPorts(bool isTwoWay, IServiceSettings settings)
        { 
            // Each call passes a fresh, empty applications map by reference to its own connector
            // and drops it afterwards, so calls share no state.
            Dictionary<int, Application> applications = new Dictionary<int, Application>();
            SQLConnector sqlConn = new SQLConnector(ref settings, ref applications);
            // isTwoWay is passed through as given, and includeGUID is always true.
            List<BizTalkSendPort> ports = sqlConn.SelectSendPorts(isTwoWay, includeGUID: true);

            return ports;
        }

        public static List<BizTalkReceivePort> GetReceivePorts(bool isTwoWay, IServiceSettings settings)
        {
            Dictionary<int, Application> applications = new Dictionary<int, Application>();
            SQLConnector sqlConn = new SQLConnector(ref settings, ref applications);
            List<BizTalkReceivePort> ports = sqlConn.SelectReceivePorts(isTwoWay, includeGUID: true);

            return ports;
        }

        public static List<BizTalkOrchestration> GetOrchestrations(IServiceSettings settings)
        {
            Dictionary<int, Application> applications = new Dictionary<int, Application>();
            SQLConnector sqlConn = new SQLConnector(ref settings, ref applications);
            // Unlike the port helpers, this one takes no two-way flag and calls the connector's
            // orchestrations-with-tracking query.
            List<BizTalkOrchestration> orchestrations = sqlConn.SelectAllOrchestrationsWithTracking();

            return orchestrations;
        }

    }
}
