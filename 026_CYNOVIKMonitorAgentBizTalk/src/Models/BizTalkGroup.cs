/*
 * Holds the BizTalk group's own settings, including the names of the database servers and
 * databases it uses, together with every list of artifacts read for it, all in one object. The
 * group columns are plain values. The six lists start empty, so a group whose queries returned no
 * rows still yields empty lists rather than null, unless a caller assigns null.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>The BizTalk group (adm_Group) with its applications, ports, hosts and orchestrations.</summary>
    public class BizTalkGroup
    {
        public string Name { get; set; }
        public DateTime DateModified { get; set; }
        public string BizTalkAdminGroup { get; set; }
        public string BizTalkOperatorGroup { get; set; }
        public string BizTalkB2BOperatorGroup { get; set; }
        public string TrackingDBServerName { get; set; }
        public string TrackingDBName { get; set; }
        public string SubscriptionDBServerName { get; set; }
        public string SubscriptionDBName { get; set; }
        public string TrackAnalysisServerName { get; set; }
        public string TrackAnalysisDBName { get; set; }
        public string BamDBServerName { get; set; }
        public string BamDBName { get; set; }
        public string RuleEngineDBServerName { get; set; }
        public string RuleEngineDBName { get; set; }
        public string SSOServerName { get; set; }
        public bool GlobalTrackingOption { get; set; }
        public int ConfigurationCacheRefreshInterval { get; set; }
        public int LMSFragmentSize { get; set; }
        public int LMSThreshold { get; set; }
        /// <summary>
        /// The default host is kept only by name; the hosts themselves are listed in ServiceHosts.
        /// </summary>
        public string DefaultHostName { get; set; }

        public List<BizTalkApplication> Applications { get; set; } = new List<BizTalkApplication>();
        public List<BizTalkSendPort> SendPorts { get; set; } = new List<BizTalkSendPort>();
        public List<BizTalkReceiveLocation> ReceiveLocations { get; set; } = new List<BizTalkReceiveLocation>();
        public List<BizTalkServiceHost> ServiceHosts { get; set; } = new List<BizTalkServiceHost>();
        /// <summary>
        /// Send port groups use the shared contracts' Resource type, not a model from this
        /// namespace, so they carry none of the BizTalkArtifact fields.
        /// </summary>
        public List<Resource> SendPortGroups { get; set; } = new List<Resource>();
        public List<BizTalkOrchestration> Orchestrations { get; set; } = new List<BizTalkOrchestration>();
    }
}
