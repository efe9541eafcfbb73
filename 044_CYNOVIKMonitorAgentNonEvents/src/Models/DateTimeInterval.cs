/*
 * A start and end DateTime pair; nothing here checks that Start comes before End.
 */
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class DateTimeInterval
	{
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
	}
}
