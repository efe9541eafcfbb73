/*
 * Holds one grouped row of a flow search result: the group number, up to four grouping values, the
 * log database it came from, its event count, first and last log times, agent value and status.
 */
using System;

namespace CYNOVIK.Libraries.DAL.Log
{
    internal class FlowSearchResultGroupByValues
    {
        public Int64 GroupNumber { get; set; }

        public string Value0 { get; set; }

        public string Value1 { get; set; }

        public string Value2 { get; set; }

        public string Value3 { get; set; }

        public int LogDatabaseId { get; set; }

        public Int64 NumberOfEvents { get; set; }

        public DateTimeOffset FirstLogDateTime { get; set; }

        public DateTimeOffset LastLogDateTime { get; set; }

        public Int64 LogAgentValueId { get; set; }

        public Int64 LogStatus { get; set; }
    }
}
