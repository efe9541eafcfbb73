using System;

using Newtonsoft.Json; // IMPORTANT use Newtonsoft to support the SerializeObject attribute
using Newtonsoft.Json.Linq;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails
{
    public class FlowEventDetailsSearchFieldValue
    {
        /// <summary>
        /// Excluded from JSON, as is SearchFieldId below, so only Value crosses the wire. Both come
        /// back as their defaults when deserialized.
        /// </summary>
        [JsonIgnore]
        // ReSharper disable once InconsistentNaming
        public Guid SearchFieldValueId { get; set; }

        [JsonIgnore]
        public int SearchFieldId { get; set; }

        public string Value { get; set; }
    }
}
