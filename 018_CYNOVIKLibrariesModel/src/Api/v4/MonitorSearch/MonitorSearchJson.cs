/*
 * Request body for a monitor search. It uses the same pattern as the flow search: time window,
 * data source id lists, a tree of filter groups, and paging. MonitorSearchJson is the root. Each
 * MonitorSearchFilterGroup can hold further groups and leaf MonitorSearchFilter entries, so the
 * filter tree can nest to any depth.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.MonitorSearch
{
    public class MonitorSearchFilterGroup
    {
        public int Order { get; set; }
        public MonitorSearchLogicalOperator Operator { get; set; }
        /// <summary>
        /// This list refers to the same type, which allows nested groups; a leaf group can leave it
        /// null or empty.
        /// </summary>
        public List<MonitorSearchFilterGroup> FilterGroups { get; set; }
        public List<MonitorSearchFilter> Filters { get; set; }
    }

    public class MonitorSearchDataSource
    {
        /// <summary>
        /// Four independent id lists that narrow the search sources; any of them may be null.
        /// </summary>
        public List<int> ResourceIds { get; set; }
        public List<int> MonitorAgentIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> ApplicationIds { get; set; } 
    }

    public class MonitorSearchFilter
    {
        public int Order { get; set; }
        public int Id { get; set; }
        public FilterType Type { get; set; }
        public MonitorSearchLogicalOperator Operator { get; set; }
        /// <summary>
        /// An id rather than an enum, so its valid values are not defined here.
        /// </summary>
        public int MathematicalOperatorId { get; set; }
        public string Value { get; set; }
    }

    public class MonitorSearchJson
    {
        /// <summary>
        /// Nullable, so the window may be open at either end.
        /// </summary>
        public DateTimeOffset? From { get; set; }
        public DateTimeOffset? To { get; set; }
        public MonitorSearchDataSource DataSource { get; set; }
        public List<MonitorSearchFilterGroup> FilterGroups { get; set; }

        /// <summary>
        /// No range check here; both default to 0 when the JSON leaves them out.
        /// </summary>
        public int NumberOfItems { get; set; }
        public int Page { get; set; }
    }
}
