// Stand-in for Microsoft.BizTalk.ExplorerOM.Artifact (BizTalk Server's catalog object model, not served by any registry).
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// What every port, group and orchestration of the stand-in shares: the application it belongs
    /// to, kept by name in the group folder.
    /// </summary>
    public abstract class Artifact
    {
        public string ApplicationName { get; set; }

        [JsonIgnore] internal BtsCatalogExplorer Catalog { get; set; }

        [JsonIgnore] public Application Application => Catalog.Applications[ApplicationName];
    }
}
