// Stand-in for Microsoft.BizTalk.ExplorerOM.ReceivePort (BizTalk Server's catalog object model, not served by any registry).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// Unlike the ExplorerOM class, it has no AddNewReceiveLocation method.
    /// </summary>
    public class ReceivePort : Artifact
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public TrackingTypes Tracking { get; set; }
        public bool IsTwoWay { get; set; }

        [JsonProperty("ReceiveLocations")] public List<ReceiveLocation> Locations { get; set; } = new List<ReceiveLocation>();

        [JsonIgnore] public BtsCollection<ReceiveLocation> ReceiveLocations => new BtsCollection<ReceiveLocation>(Locations, l => l.Name);
    }
}
