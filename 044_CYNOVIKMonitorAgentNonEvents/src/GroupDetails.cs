/*
 * Gathers a list of events under field and value strings, with time-difference text and an icon
 * for the group.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
	using System.Collections.Generic;

	public class GroupDetails
	{
		public string Fields { get; set; }

		public string Values { get; set; }

		public List<EventDetails> Events { get; set; }

		public string TimeDifference { get; set; }

		public string Icon { get; set; }

		public string TimeDifferenceTotal { get; set; }
	}
}
