using System;
using System.Globalization;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// DateTime helpers.
    /// </summary>
    public static class DateTimes
    {
        /// <summary>
        /// The parts of a DateTime, smallest first. StartOf reads the first four one way (the
        /// unit is cleared with every smaller one) and the others another (the start of the
        /// current second, day, Monday-started week or month): the callers of each form expect it so (016's metric
        /// buckets pass Millisecond for whole seconds; the agents and 062 pass Seconds, Day and
        /// Month for the start of those). Unknown leaves the time as it is.
        /// </summary>
        public enum Unit
        {
            Millisecond,
            Second,
            Minute,
            Hour,
            Seconds,
            Day,
            Month,
            Unknown,
            Week
        }

        /// <summary>
        /// Clears the given unit and every smaller one, keeping the Kind: 10:15:42.300 gives
        /// 10:15:42 for Millisecond, 10:15:00 for Second, 10:00:00 for Minute and 00:00:00 of the
        /// same day for Hour; Seconds gives 10:15:42, Day 00:00:00 of the day and Month 00:00:00
        /// of the first of the month.
        /// </summary>
        public static DateTime StartOf(this DateTime dateTime, Unit unit)
        {
            long ticks;
            switch (unit)
            {
                case Unit.Unknown:
                    return dateTime;
                case Unit.Month:
                    return new DateTime(dateTime.Year, dateTime.Month, 1, 0, 0, 0, dateTime.Kind);
                case Unit.Week:
                    return dateTime.Date.AddDays(-(((int)dateTime.DayOfWeek + 6) % 7));
                case Unit.Seconds:
                    ticks = TimeSpan.TicksPerSecond;
                    break;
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
        /// The last tick of the unit StartOf gives the start of: EndOf(Month) of 12 May is
        /// 31 May 23:59:59.9999999.
        /// </summary>
        public static DateTime EndOf(this DateTime dateTime, Unit unit)
        {
            var start = StartOf(dateTime, unit);
            switch (unit)
            {
                case Unit.Month:
                    return start.AddMonths(1).AddTicks(-1);
                case Unit.Week:
                    return start.AddDays(7).AddTicks(-1);
                case Unit.Seconds:
                case Unit.Millisecond:
                    return start.AddSeconds(1).AddTicks(-1);
                case Unit.Second:
                    return start.AddMinutes(1).AddTicks(-1);
                case Unit.Minute:
                    return start.AddHours(1).AddTicks(-1);
                case Unit.Unknown:
                    return dateTime;
                default:
                    return start.AddDays(1).AddTicks(-1);
            }
        }

        /// <summary>
        /// Date and time as the culture named writes them, short date and long time ("sv-SE":
        /// "2020-05-06 10:15:42"); the current culture when the name is empty or unknown.
        /// </summary>
        public static string ToFormatedDateTime(this DateTime dateTime, string cultureName)
        {
            return dateTime.ToString("G", Culture(cultureName));
        }

        /// <summary>
        /// As for a DateTime, the offset's own clock time (no offset is written).
        /// </summary>
        public static string ToFormatedDateTime(this DateTimeOffset dateTime, string cultureName)
        {
            return ToFormatedDateTime(dateTime.DateTime, cultureName);
        }

        /// <summary>
        /// The date alone as the culture named writes it short ("sv-SE": "2020-05-06").
        /// </summary>
        public static string ToFormatedShortDate(this DateTime dateTime, string cultureName)
        {
            return dateTime.ToString("d", Culture(cultureName));
        }

        private static CultureInfo Culture(string cultureName)
        {
            try
            {
                return string.IsNullOrEmpty(cultureName) ? CultureInfo.CurrentCulture : CultureInfo.GetCultureInfo(cultureName);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentCulture;
            }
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
