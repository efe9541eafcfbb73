/*
 * Time settings for a non-event view: a span string, warning and error bounds that each carry log
 * text, dates to ignore, and partial intervals.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
    public class NonEventTimeConfiguration
    {
        public string TimeSpan { get; set; }
        public MinMax Warning { get; set; }
        public MinMax Error { get; set; }
        public List<IgnoreDate> IgnoreDates { get; set; }
        public List<PartialInterval> Intervals { get; set; }
    }

    public class MinMax
    {
        /// <summary>
        /// Nothing here checks that Min is at most Max; an unset bound stays at the int default of
        /// 0.
        /// </summary>
        public int Min { get; set; }
        public int Max { get; set; }
        public string LogText { get; set; }
    }
}
