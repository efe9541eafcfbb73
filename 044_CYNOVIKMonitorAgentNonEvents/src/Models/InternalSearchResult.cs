/*
 * Carries the result of DoFlowSearch: according to IsGroupBy, it fills Events, or Groups, or
 * LazyGroups along with their next-page URIs, and the other lists stay null.
 */
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class InternalSearchResult
	{
		public bool IsGroupBy { get; set; }
		public List<FlowSearchResultEvent> Events { get; set; }
		public List<FlowSearchResultGroupBy> Groups { get; set; }
		public List<FlowSearchResultLazyGroupBy> LazyGroups { get; set; }
		public List<string> SearchResultLazyGroupBySearchJson { get; internal set; }
	}
}
