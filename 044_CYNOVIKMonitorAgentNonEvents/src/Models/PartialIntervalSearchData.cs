/*
 * Start, end and an outside-interval flag, all settable only within this assembly.
 */
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public class PartialIntervalSearchData
	{
		public DateTime StartInterval { get; internal set; }
		public DateTime EndInterval { get; internal set; }
		public bool OutSideInterval { get; internal set; }
	}
}
