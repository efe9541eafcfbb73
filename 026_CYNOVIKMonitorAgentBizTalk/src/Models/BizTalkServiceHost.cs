/*
 * Holds one host instance's server, cluster, run state and settings, with counts of its send
 * ports, receive locations and orchestrations and the applications bound to it.
 */
using Microsoft.BizTalk.ExplorerOM;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkServiceHost
    {
        public int HostId { get; set; }
        public int HostTracking { get; set; }
        public string ClusterName { get; set; }
        public string Server { get; set; }

        public string Host { get; set; }
        /// <summary>
        /// Nullable, so an unknown run state stays apart from both true and false.
        /// </summary>
        public bool? IsRunning { get; set; }
        public bool IsDisabled { get; set; }
        public int NumberOfSendPorts { get; set; }
        public int NumberOfReceiveLocations { get; set; }
        public int NumberOfOrchestrations { get; set; }
        public string NTGroupName { get; set; }

        public int HostType { get; set; }

        public bool IsHost32BitOnly { get; set; }

        /// <summary>
        /// There is no initializer, so Applications is null until it is assigned.
        /// </summary>
        public List<BizTalkApplication> Applications { get; set; }
        public string Description { get; set; }
    }
}
