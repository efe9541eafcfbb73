/*
 * Result of a grouped log-search count: counts per log database plus total groups available.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.Search
{
    public class SearchGroupByCount
    {
        public List<SearchCount> SearchCount { get; set; }
        public long TotalNumberOfGroupsAvailable { get; set; }
    }
}
