/*
 * Result counts for a flow search, each split per log database and paired with overall totals.
 * FlowSearchCount carries one FlowSearchCountLogDatabase per database. The GroupBy variants add
 * group counts and the minimum and maximum items per group. The totals are separate settable
 * fields, so nothing here derives them by summing the per-database lists.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult
{
    public class FlowSearchCountGroupBy
    {
        public List<FlowSearchCountLogDatabaseGroupBy> SearchCountInLogDatabases { get; set; }
        /// <summary>
        /// Set independently of SearchCountInLogDatabases; it can disagree with the sum of the list
        /// if the producer fills it that way.
        /// </summary>
        public long TotalNumberOfGroupsAvailable { get; set; }
        public long TotalNumberOfItemsAvailable { get; set; }
        public long MaxNumberOfItemsPerGroup { get; set; }
        public long MinNumberOfItemsPerGroup { get; set; }
    }

    public class FlowSearchCount
    {
        public List<FlowSearchCountLogDatabase> SearchCountInLogDatabases { get; set; }
        public long TotalNumberOfItemsAvailable { get; set; }
    }

    public class FlowSearchCountLogDatabaseGroupBy
    {
        public long TotalNumberOfGroupsAvailable { get; set; }
        public long TotalNumberOfItemsAvailable { get; set; }
        public long MaxNumberOfItemsPerGroup { get; set; }
        public long MinNumberOfItemsPerGroup { get; set; }
        /// <summary>
        /// Identifies which log database these counts came from.
        /// </summary>
        public int LogDatabaseId { get; set; }
    }

    public class FlowSearchCountLogDatabase
    {
        public long TotalNumberOfItemsAvailable { get; set; }
        public int LogDatabaseId { get; set; }
    }
}
