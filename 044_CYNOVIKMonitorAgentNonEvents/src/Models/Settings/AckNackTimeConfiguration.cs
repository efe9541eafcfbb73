/*
 * Interval and longest-wait time spans kept as unparsed strings, plus the dates to ignore.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class AckNackTimeConfiguration
	{
		public string TimeSpan { get; set; }
		public string LongestWaitTimeSpan { get; set; }
		public List<IgnoreDate> IgnoreDates { get; set; }
	}
}
