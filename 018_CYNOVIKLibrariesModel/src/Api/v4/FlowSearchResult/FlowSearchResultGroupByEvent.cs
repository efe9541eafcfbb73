/*
 * Adds a 64-bit group row number to a full flow search result event;
 * FlowSearchResultGroupBy.Events holds these.
 */
using System;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;

// ReSharper disable once CheckNamespace
namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult
{
    public class FlowSearchResultGroupByEvent : FlowSearchResultEvent
    {
        public Int64 GroupRowNumber { get; set; }
    }
}
