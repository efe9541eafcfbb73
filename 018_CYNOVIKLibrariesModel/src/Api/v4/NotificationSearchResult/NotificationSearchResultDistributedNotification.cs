/*
 * Adds the id of the log database a notification came from to DistributedNotification.
 */
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using CYNOVIK.Libraries.Model.Api.v4.NotificationSearchResult;
using Newtonsoft.Json;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Model.Api.v4.NotificationSearchResult
{
    public class NotificationSearchResultDistributedNotification : DistributedNotification
    {
        public int LogDatabaseId { get; set; }
    }
}
