/*
 * Extends Event with what a flow search result row shows: its log database id, a value count per
 * search field, the search field values, the linked repository items and the comments.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult
{
    public class FlowSearchResultEvent : Event
    {
        public int LogDatabaseId { get; set; }
        /// <summary>
        /// Each entry pairs a search field id with its value total.
        /// </summary>
        public List<FlowSearchResultSearchFieldValuesCount> SearchFieldValuesCount { get; set; }
        public List<SearchFieldValue> SearchFieldValues { get; set; }
        public MessageType MessageType { get; set; }
        public EndPoint EndPoint { get; set; }
        public LogAgent LogAgent { get; set; }
        public List<Integration> Integrations { get; set; }
        public List<Service> Services { get; set; }
        /// <summary>
        /// Written as Config.System, so it does not resolve to the System namespace.
        /// </summary>
        public List<Config.System> Systems { get; set; }
        public List<Contract> Contracts { get; set; }
        public List<Comment> Comments { get; set; }
    }
}
