// Stand-in for Microsoft.BizTalk.ExplorerOM.SendPortGroup (BizTalk Server's catalog object model, not served by any registry).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    public class SendPortGroup : Artifact
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public PortStatus Status { get; set; }
        public string Filter { get; set; }

        /// <summary>The member send ports, by name.</summary>
        public List<string> SendPortNames { get; set; } = new List<string>();

        [JsonIgnore] public BtsCollection<SendPort> SendPorts => new BtsCollection<SendPort>(Catalog.Data.SendPorts.Where(s => SendPortNames.Contains(s.Name)), s => s.Name);
    }
}
