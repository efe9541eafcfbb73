/*
 * The interval length as an unparsed string, warning and error bounds, the dates to ignore, and
 * the partial intervals.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class NonEventTimeConfiguration
	{
		public string TimeSpan { get; set; }
		public MinMax Warning { get; set; }
		public MinMax Error { get; set; }
		public List<IgnoreDate> IgnoreDates { get; set; }
		public List<PartialInterval> Intervals { get; set; }
	}
}
