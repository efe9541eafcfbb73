using System;
using System.Collections.Generic;

namespace VALRITO.Libraries.Common.Time
{
    /// <summary>
    /// Calendar helpers.
    /// </summary>
    public static class DateTimeHelper
    {
        /// <summary>
        /// The dates (at the time of day of from) between from and to, both included, that fall on
        /// the day of week, earliest first.
        /// </summary>
        public static List<DateTime> DayOfWeekDateTimes(DateTime from, DateTime to, DayOfWeek dayOfWeek)
        {
            var dates = new List<DateTime>();
            var date = from.AddDays(((int)dayOfWeek - (int)from.DayOfWeek + 7) % 7);
            for (; date <= to; date = date.AddDays(7))
            {
                dates.Add(date);
            }

            return dates;
        }
    }
}
