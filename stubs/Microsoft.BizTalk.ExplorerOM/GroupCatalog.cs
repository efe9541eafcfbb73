// Part of the Microsoft.BizTalk.ExplorerOM stand-in (BizTalk Server is not available here): GroupCatalog.
using System.Collections.Generic;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// What catalog.json in the group folder holds: the BizTalk group's applications and their
    /// artifacts, as the stand-in's explorer reads and saves them.
    /// </summary>
    public class GroupCatalog
    {
        public const string File = "catalog.json";

        public List<Application> Applications { get; set; } = new List<Application>();
        public List<SendPort> SendPorts { get; set; } = new List<SendPort>();
        public List<SendPortGroup> SendPortGroups { get; set; } = new List<SendPortGroup>();
        public List<ReceivePort> ReceivePorts { get; set; } = new List<ReceivePort>();
        public List<BtsOrchestration> Orchestrations { get; set; } = new List<BtsOrchestration>();
        public List<Pipeline> Pipelines { get; set; } = new List<Pipeline>();
    }
}
