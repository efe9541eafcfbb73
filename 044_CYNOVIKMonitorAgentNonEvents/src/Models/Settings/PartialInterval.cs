/*
 * Configures one partial interval with its type, weekday flags, start and end day-times, and
 * warning and error bounds.
 */
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class PartialInterval
	{
		public string DisplayName { get; set; }
		public PartialIntervalType Type { get; set; }
		public string FloatingTimeSpan { get; set; }
		public DaysOfWeek DaysOfWeek { get; set; }
		public DayTime Start { get; set; }
		public DayTime End { get; set; }
		public MinMax Warning { get; set; }
		public MinMax Error { get; set; }

		public string GetNameToDisplay(NonEventView nonEventView)
		{
			// When DisplayName is blank, this builds for example "View1, Interval: 'Monday 08:00 -
			// Friday 17:00'"; Start and End must not be null in that case.
			string nameToDisplay = DisplayName;
			if (string.IsNullOrWhiteSpace(nameToDisplay)) {
				nameToDisplay = string.Format("{0}, Interval: '{1} {2} - {3} {4}'", nonEventView.Name, Start.DayOfWeek, Start.Time, End.DayOfWeek, End.Time);
			}

			return nameToDisplay;
		}
	}
}
