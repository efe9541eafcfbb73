/*
 * Settings for one ACK/NAK view that add a search span, a group limit, endpoint matching and
 * ordered matching events to the shared BaseView fields.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class AckNackView : BaseView
	{
		public TimeSpan SearchTimeSpan { get; set; }
		public int SearchMaxNumberOfGroups { get; set; }
		public bool EndPointMatching { get; set; }
		public List<MatchingEvent> MatchingEvents { get; set; }
		public bool DelayedWarningEnabled { get; set; }
		public List<IgnoreDate> IgnoreDates { get; set; }
	}
}
