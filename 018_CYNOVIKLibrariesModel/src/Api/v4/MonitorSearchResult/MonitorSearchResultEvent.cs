/*
 * Adds the id of the log database an event came from to MonitorEvent, so a result can be traced
 * back to its source.
 */
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using CYNOVIK.Libraries.Model.Api.v4.MonitorSearchResult;
using Newtonsoft.Json;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Model.Api.v4.MonitorSearchResult
{
    public class MonitorSearchResultEvent : MonitorEvent
    {
        public int LogDatabaseId { get; set; }
    }
}
