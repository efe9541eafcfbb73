/*
 * Monitor search counts per log database, with an overall total stored as its own field rather
 * than summed here.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.MonitorSearchResult
{
    public class MonitorSearchCount
    {
        public List<MonitorSearchCountLogDatabase> SearchCountInLogDatabases { get; set; }
        /// <summary>
        /// Settable on its own, so it is not derived from the per-database list.
        /// </summary>
        public long TotalNumberOfItemsAvailable { get; set; }
    }

    public class MonitorSearchCountLogDatabase
    {
        public long TotalNumberOfItemsAvailable { get; set; }
        public int LogDatabaseId { get; set; }
    }
}
