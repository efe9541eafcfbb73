// Stand-in for Microsoft.BizTalk.ExplorerOM.OrchestrationPort (BizTalk Server's catalog object model, not served by any registry).
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>A logical port of an orchestration, bound by name to a physical port or group.</summary>
    public class OrchestrationPort
    {
        public string Name { get; set; }
        public string SendPortName { get; set; }
        public string SendPortGroupName { get; set; }
        public string ReceivePortName { get; set; }

        [JsonIgnore] internal BtsCatalogExplorer Catalog { get; set; }

        [JsonIgnore] public SendPort SendPort => SendPortName == null ? null : Catalog.SendPorts[SendPortName];
        [JsonIgnore] public SendPortGroup SendPortGroup => SendPortGroupName == null ? null : Catalog.SendPortGroups[SendPortGroupName];
        [JsonIgnore] public ReceivePort ReceivePort => ReceivePortName == null ? null : Catalog.ReceivePorts[ReceivePortName];
    }
}
