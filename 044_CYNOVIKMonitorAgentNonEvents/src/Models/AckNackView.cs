/*
 * Plain settings model for an AckNack view: a message type id, a cap on how many events to query,
 * and a time configuration of span strings and ignore dates.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
    public class AckNackView: View
    {
        public int AckNackMessageTypeId { get; set; }
        public int MaxNumberOfEventsToQuery { get; set; }
        public AckNackTimeConfiguration TimeConfiguration { get; set; }
    }

    public class AckNackTimeConfiguration
    {
        /// <summary>
        /// Both spans are kept as strings, and nothing here parses or checks them.
        /// </summary>
        public string TimeSpan { get; set; }
        public string LongestWaitTimeSpan { get; set; }
        public List<IgnoreDate> IgnoreDates { get; set; }
    }
}
