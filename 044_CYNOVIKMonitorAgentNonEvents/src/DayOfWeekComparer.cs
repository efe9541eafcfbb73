/*
 * Orders DayOfWeek values with Monday first by mapping Sunday (0) to 7, so Saturday (6) sorts
 * before Sunday.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents
{
	public class DayOfWeekComparer : IComparer<DayOfWeek>
	{
		public int Compare(DayOfWeek x, DayOfWeek y)
		{
			return ModifyDayOfWeek(x).CompareTo(ModifyDayOfWeek(y));
		}

		static int ModifyDayOfWeek(DayOfWeek x)
		{
			return x == DayOfWeek.Sunday ? 7 : (int)x;
		}
	}
}
