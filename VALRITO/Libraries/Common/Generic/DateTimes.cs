using System;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// DateTime helpers.
    /// </summary>
    public static class DateTimes
    {
        /// <summary>
        /// The parts of a DateTime, smallest first.
        /// </summary>
        public enum Unit
        {
            Millisecond,
            Second,
            Minute,
            Hour,
            Day
        }

        /// <summary>
        /// Clears the given unit and every smaller one, keeping the Kind: 10:15:42.300 gives
        /// 10:15:42 for Millisecond, 10:15:00 for Second, 10:00:00 for Minute and 00:00:00 of the
        /// same day for Hour.
        /// </summary>
        public static DateTime StartOf(this DateTime dateTime, Unit unit)
        {
            long ticks;
            switch (unit)
            {
                case Unit.Millisecond:
                    ticks = TimeSpan.TicksPerSecond;
                    break;
                case Unit.Second:
                    ticks = TimeSpan.TicksPerMinute;
                    break;
                case Unit.Minute:
                    ticks = TimeSpan.TicksPerHour;
                    break;
                default:
                    ticks = TimeSpan.TicksPerDay;
                    break;
            }

            return new DateTime(dateTime.Ticks - dateTime.Ticks % ticks, dateTime.Kind);
        }

        /// <summary>
        /// The last tick of the day the time falls in, keeping the Kind (23:59:59.9999999).
        /// </summary>
        public static DateTime EndOf(this DateTime dateTime, Unit unit)
        {
            if (unit != Unit.Day)
                throw new ArgumentOutOfRangeException(nameof(unit));

            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, dateTime.Kind).AddDays(1).AddTicks(-1);
        }

        /// <summary>
        /// The microseconds within the current millisecond, 0 to 999.
        /// </summary>
        public static int Microseconds(this DateTime dateTime)
        {
            return (int)(dateTime.Ticks % TimeSpan.TicksPerMillisecond / 10);
        }

        /// <summary>
        /// The nanoseconds within the current microsecond, 0 to 900 in steps of 100 (a tick is
        /// 100 ns).
        /// </summary>
        public static int Nanoseconds(this DateTime dateTime)
        {
            return (int)(dateTime.Ticks % 10 * 100);
        }

        public static int Microseconds(this DateTimeOffset dateTime)
        {
            return Microseconds(dateTime.DateTime);
        }

        public static int Nanoseconds(this DateTimeOffset dateTime)
        {
            return Nanoseconds(dateTime.DateTime);
        }
    }
}
