/*
 * Request body for a notification search: time window, monitor view and alarm id lists, a tree of
 * filter groups, and paging. NotificationSearchJson is the root. Each
 * NotificationSearchFilterGroup can hold subgroups and leaf NotificationSearchFilter entries, so
 * filters can nest to any depth. Only data is held here; matching happens elsewhere.
 */
using CYNOVIK.Libraries.Model.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Model.Api.v4.NotificationSearch
{
    public class NotificationSearchDataSource
    {
        /// <summary>
        /// Either list may be null when the request does not narrow on it.
        /// </summary>
        public List<Int32> MonitorViewIds { get; set; }
        public List<Int32> AlarmIds { get; set; }
    }

    public class NotificationSearchFilter
    {
        public Int32 Order { get; set; }
        public Int32 Id { get; set; }
        public FilterType Type { get; set; }
        public NotificationSearchLogicalOperator Operator { get; set; }
        /// <summary>
        /// An id, so the allowed operators are not listed in this type.
        /// </summary>
        public Int32 MathematicalOperatorId { get; set; }

        public String Value { get; set; }
    }

    public class NotificationSearchFilterGroup
    {
        public Int32 Order { get; set; }

        public NotificationSearchLogicalOperator Operator { get; set; }



        /// <summary>
        /// This list refers to the same type, so groups can nest inside groups.
        /// </summary>
        public List<NotificationSearchFilterGroup> FilterGroups { get; set; }

        public List<NotificationSearchFilter> Filters { get; set; }
    }

    public class NotificationSearchJson
    {
        public DateTimeOffset? From { get; set; }
        public DateTimeOffset? To { get; set; }
        public NotificationSearchDataSource DataSource { get; set; }
        public List<NotificationSearchFilterGroup> FilterGroups { get; set; }

        /// <summary>
        /// Page size and page number, both defaulting to 0 when the JSON leaves them out.
        /// </summary>
        public int NumberOfItems { get; set; }
        public Int32 Page { get; set; }
    }

}
