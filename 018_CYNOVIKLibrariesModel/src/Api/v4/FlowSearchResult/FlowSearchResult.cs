/*
 * Result shapes for lazily loaded flow-search groups and log status codes, carried only as
 * settable properties.
 */
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult
{
    public class FlowSearchResultLazyGroupBy
    {
        public long GroupNumber { get; set; }

        /// <summary>
        /// Field values that define this group, as strings.
        /// </summary>
        public List<string> Values { get; set; }

        public DateTimeOffset FirstLogDateTime { get; set; }
        public DateTimeOffset LastLogDateTime { get; set; }

        /// <summary>
        /// A separate count from Events, so it can exceed the number of events actually loaded.
        /// </summary>
        public long NumberOfEvents { get; set; }

        public List<FlowSearchResultGroupByEvent> Events { get; set; }
    }

    public class FlowSearchResultLazyLogStatusCode
    {
        public int LogAgentValueId { get; set; }
        public long LogStatus { get; set; }
    }
}
