using System;
using System.Collections.Generic;
using Lextm.SharpSnmpLib;

namespace CYNOVIK.MonitorAgent.DataPower.Models.Settings
{
    /// <summary>
    /// One appliance: where its SNMP agent answers (Server, Port), the traps' port, the SNMP version and
    /// credentials, and the rules its status is rated by. DataPowerId is the agent database's id, set at start.
    /// </summary>
    public class DataPowerSnmp
    {
        public Guid? DataPowerId { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public int TrapPort { get; set; }
        public VersionCode SnmpVersion { get; set; }
        public string ReadCommunity { get; set; }
        public string WriteCommunity { get; set; }
        public string SecurityName { get; set; }
        public int SecurityLevel { get; set; }
        public int AuthenticationProtocol { get; set; }
        public string AuthenticationPassword { get; set; }
        public int PrivacyProtocol { get; set; }
        public string PrivacyPassword { get; set; }
        public string ContextEngineID { get; set; }
        public string ContextName { get; set; }
        public DataPowerHealthCheck HealthCheck { get; set; }
        public DataPowerServiceRule Service { get; set; }
        public List<DataPowerServiceRuleSpecific> SpecificServices { get; set; }
        public List<DataPowerNotificationRule> NotificationRules { get; set; }
    }
}
