/*
 * Orders monthly intervals by start day, but a StartDay above EndDay counts as negative: 25–5
 * (−25) sorts before 1–10, and 28–3 (−28) before 25–5.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.NonEvents
{
	public class MonthlyIntervalComparer : IComparer<Models.Settings.MonthlyInterval>
	{
		public int Compare(Models.Settings.MonthlyInterval x, Models.Settings.MonthlyInterval y)
		{
			int startDay_x = x.StartDay;
			int startDay_y = y.StartDay;

			if (x.StartDay > x.EndDay) {
				startDay_x = 0 - x.StartDay;
			}

			if (y.StartDay > y.EndDay) {
				startDay_y = 0 - y.StartDay;
			}
			
			return startDay_x.CompareTo(startDay_y);
		}
	}
}
