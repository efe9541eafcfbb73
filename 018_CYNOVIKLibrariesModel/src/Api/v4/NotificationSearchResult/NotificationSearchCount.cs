/*
 * Notification search counts per log database, with an overall total kept as its own field.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.NotificationSearchResult
{
    public class NotificationSearchCount
    {
        public List<NotificationSearchCountLogDatabase> SearchCountInLogDatabases { get; set; }
        /// <summary>
        /// Stored independently of the list, so it is not summed from it here.
        /// </summary>
        public long TotalNumberOfItemsAvailable { get; set; }
    }

    public class NotificationSearchCountLogDatabase
    {
        public long TotalNumberOfItemsAvailable { get; set; }
        public int LogDatabaseId { get; set; }
    }
}
