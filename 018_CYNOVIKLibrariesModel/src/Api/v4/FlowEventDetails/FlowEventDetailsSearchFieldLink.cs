/*
 * Describes a named link with a description and a website on a search field, shaped for
 * Newtonsoft.Json.
 */
using Newtonsoft.Json; // IMPORTANT use Newtonsoft to support the SerializeObject attribute
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails
{
    public class FlowEventDetailsSearchFieldLink
    {
        /// <summary>
        /// Nullable, so a link that has no id yet can be represented.
        /// </summary>
        public int? SearchFieldLinkId { get; set; }

        /// <summary>
        /// JsonIgnore keeps the owning field's id out of Newtonsoft.Json output and input.
        /// </summary>
        [JsonIgnore]
        public int SearchFieldId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string WebSite { get; set; }
    }
}
