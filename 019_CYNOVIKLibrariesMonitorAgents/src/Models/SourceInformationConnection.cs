/*
 * Holds one API connection's name, URI, key, description and polling interval, and serializes
 * itself to JSON as quick-add text; it can be filled from an ArtifactQuickConnect or property by
 * property.
 */
using Newtonsoft.Json;
using VALRITO.Models.Generic.Artifacts;

namespace CYNOVIK.Libraries.MonitorAgents.Models
{
    public class SourceInformationConnection
    {
        public string Name { get; set; }
        public string Uri { get; set; }
        public string XApiKey { get; set; }
        public string Description { get; set; }
        public int? PollingInterval { get; set; }

        public string GenerateQuickAdd()
        {
            // Serializes all five public properties with Newtonsoft defaults, so unset ones appear
            // as null.
            return JsonConvert.SerializeObject(this);
        }

        public SourceInformationConnection()
        {
            
        }

        public SourceInformationConnection(ArtifactQuickConnect aqc)
        {
            this.Name = aqc.Name;
            this.Description = aqc.Description;
            this.XApiKey = aqc.XApiKey;
            this.PollingInterval = aqc.PollingInterval;
            this.Uri = aqc.Uri;
        }
    }
}
