/*
 * Result of a grouped notification count: counts per log database plus the total number of groups.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.NotificationSearch
{
    public class SearchGroupByCount
    {
        public List<SearchCount> SearchCount { get; set; }
        public long TotalNumberOfGroupsAvailable { get; set; }
    }
}
