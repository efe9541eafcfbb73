/*
 * Groups flow search result events under a 64-bit group number. Values holds the group's values as
 * strings.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;

// ReSharper disable once CheckNamespace
namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult
{
    public class FlowSearchResultGroupBy
    {
        public Int64 GroupNumber { get; set; }
        public List<string> Values { get; set; }
        /// <summary>
        /// Each event also carries a row number of its own.
        /// </summary>
        public List<FlowSearchResultGroupByEvent> Events { get; set; }
    }
}
