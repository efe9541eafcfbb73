/*
 * Request body for a flow search: a time window, a data source made of id lists, a tree of filter
 * groups, and grouping, ordering and paging settings. FlowSearchJson is the root. Its FilterGroups
 * hold FlowSearchFilterGroup nodes, which can contain further groups and leaf FlowSearchFilter
 * entries, so the filter tree can nest to any depth. GroupBy and OrderBy entries each name a field
 * by Id plus FilterType. These types only carry data; nothing here validates or evaluates the
 * search.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearch
{
    public class FlowSearchJson
    {
        /// <summary>
        /// Both bounds are nullable, so a request may give one, both or neither; nothing here
        /// checks that From comes before To.
        /// </summary>
        public DateTimeOffset? From { get; set; }
        public DateTimeOffset? To { get; set; }
        public int? TimeIntervalId { get; set; }
        public FlowSeachDataSource DataSource { get; set; }
        public List<FlowSearchFilterGroup> FilterGroups { get; set; }
        public bool IsPartOfGroup { get; set; }
        public List<FlowSearchGroupBy> GroupBy { get; set; }
        public List<FlowSearchOrderBy> OrderBy { get; set; }
        /// <summary>
        /// Nullable, unlike NumberOfItems, so a request may leave it out.
        /// </summary>
        public int? NumberOfSearchFieldValues { get; set; }
        /// <summary>
        /// Paging values are plain ints with no range check here; a value missing from the JSON
        /// leaves them at 0.
        /// </summary>
        public int NumberOfItems { get; set; }
        public int Page { get; set; }
    }
    public class FlowSeachDataSource
    {
        public List<int> IntegrationIds { get; set; }
        public List<int> ServiceIds { get; set; }
        public List<int> SystemIds { get; set; }
        public List<int> ContractIds { get; set; }
        public List<int> MessageTypeIds { get; set; }
        public List<int> EndPointIds { get; set; }
        public List<int> LogAgentIds { get; set; }
        /// <summary>
        /// Each Load flag is a separate bool next to its matching id list; nothing in this class
        /// ties a flag to its list.
        /// </summary>
        public bool LoadIntegrationIds { get; set; }
        public bool LoadServiceIds { get; set; }
        public bool LoadSystemIds { get; set; }
        public bool LoadContractIds { get; set; }
        public bool LoadMessageTypeIds { get; set; }
        public bool LoadEndPointIds { get; set; }
        public bool LoadLogAgentIds { get; set; }
    }
    public class FlowSearchFilter
    {
        public int Order { get; set; }
        public int Id { get; set; }
        public FilterType Type { get; set; }

        public FlowSearchLogicalOperator Operator { get; set; }
        public int MathematicalOperatorId { get; set; }
        public string Value { get; set; }
    }

    public class FlowSearchFilterGroup
    {
        public int Order { get; set; }
        public FlowSearchLogicalOperator Operator { get; set; }
        /// <summary>
        /// This list refers to the same type, which lets a group hold subgroups; either list may be
        /// null when the JSON leaves it out.
        /// </summary>
        public List<FlowSearchFilterGroup> FilterGroups { get; set; }
        public List<FlowSearchFilter> Filters { get; set; }
    }
    public class FlowSearchGroupBy
    {
        public int Id { get; set; }
        public FilterType Type { get; set; }
    }
    public class FlowSearchOrderBy
    {
        public int Id { get; set; }
        public FilterType Type { get; set; }
        public FlowSearchSort Sort { get; set; }
    }
}
