/*
 * Pairs a weekday with a time held as an unparsed string.
 */
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class DayTime
	{
		public DayOfWeek DayOfWeek { get; set; }
		public string Time { get; set; }
	}
}
