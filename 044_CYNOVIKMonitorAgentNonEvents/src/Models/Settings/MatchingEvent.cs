/*
 * One expected message type with warning and error time spans; EndPointId is optional and may be
 * null.
 */
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Models.Settings
{
	public class MatchingEvent
	{
		public int Order { get; set; }
		public string MessageType { get; set; }
		public TimeSpan WarningTimeSpan { get; set; }
		public TimeSpan ErrorTimeSpan { get; set; }
		public int? EndPointId { get; set; }
	}
}
