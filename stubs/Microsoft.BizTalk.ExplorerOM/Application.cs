// Stand-in for Microsoft.BizTalk.ExplorerOM.Application (BizTalk Server's catalog object model, not served by any registry).
using System.Linq;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// Unlike the ExplorerOM class, it only holds data and cannot be started or stopped; each
    /// collection filters the loaded catalog by application name.
    /// </summary>
    public class Application
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }

        [JsonIgnore] internal BtsCatalogExplorer Catalog { get; set; }

        [JsonIgnore] public BtsCollection<BtsOrchestration> Orchestrations => new BtsCollection<BtsOrchestration>(Catalog.Data.Orchestrations.Where(o => o.ApplicationName == Name), o => o.FullName);
        [JsonIgnore] public BtsCollection<ReceivePort> ReceivePorts => new BtsCollection<ReceivePort>(Catalog.Data.ReceivePorts.Where(o => o.ApplicationName == Name), o => o.Name);
        [JsonIgnore] public BtsCollection<SendPort> SendPorts => new BtsCollection<SendPort>(Catalog.Data.SendPorts.Where(o => o.ApplicationName == Name), o => o.Name);
        [JsonIgnore] public BtsCollection<SendPortGroup> SendPortGroups => new BtsCollection<SendPortGroup>(Catalog.Data.SendPortGroups.Where(o => o.ApplicationName == Name), o => o.Name);
    }
}
