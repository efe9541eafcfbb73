using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// TimeSpan helpers: a span written for people ("1 day, 30 seconds") and a span cut to whole
    /// units. Both read a span in days, hours, minutes and seconds; precision is how many of
    /// those units to keep, counted from the largest one not zero (0 keeps them all).
    /// </summary>
    public static class TimeSpans
    {
        /// <summary>
        /// How ToReadableString writes the units: Humanized "2 days, 1 hour, 30 seconds",
        /// Short "2d 1h 30s".
        /// </summary>
        public enum DisplayFormat
        {
            Humanized,
            Short
        }

        /// <summary>
        /// The span in words; units that are zero are left out, and a span under one second
        /// gives "0 seconds" ("0s"). Each unit is printed from the signed span, so a negative
        /// span shows negative numbers.
        /// </summary>
        public static string ToReadableString(this TimeSpan span, int precision = 0, DisplayFormat format = DisplayFormat.Humanized)
        {
            var parts = new List<string>();
            foreach (var unit in Units(Floor(span, precision)))
            {
                parts.Add(format == DisplayFormat.Short
                    ? string.Format("{0}{1}", unit.Value, unit.Key[0])
                    : string.Format("{0} {1}{2}", unit.Value, unit.Key, Math.Abs(unit.Value) == 1 ? string.Empty : "s"));
            }

            if (parts.Count == 0)
                return format == DisplayFormat.Short ? "0s" : "0 seconds";

            return string.Join(format == DisplayFormat.Short ? " " : ", ", parts);
        }

        /// <summary>
        /// The span cut to whole seconds, and to the precision largest units when precision is
        /// above 0: 2 days 5 hours 3 minutes with precision 1 gives 2 days.
        /// </summary>
        public static TimeSpan Floor(this TimeSpan span, int precision = 0)
        {
            var floored = TimeSpan.FromSeconds(Math.Truncate(span.TotalSeconds));
            if (precision <= 0)
                return floored;

            var kept = Units(floored).Take(precision).ToList();
            return kept.Aggregate(TimeSpan.Zero, (sum, unit) => sum + UnitSpan(unit.Key, unit.Value));
        }

        /// <summary>
        /// The units of the span that are not zero, largest first, as (name, value).
        /// </summary>
        private static IEnumerable<KeyValuePair<string, int>> Units(TimeSpan span)
        {
            var units = new[]
            {
                new KeyValuePair<string, int>("day", span.Days),
                new KeyValuePair<string, int>("hour", span.Hours),
                new KeyValuePair<string, int>("minute", span.Minutes),
                new KeyValuePair<string, int>("second", span.Seconds)
            };
            return units.Where(unit => unit.Value != 0);
        }

        private static TimeSpan UnitSpan(string unit, int value)
        {
            switch (unit)
            {
                case "day":
                    return TimeSpan.FromDays(value);
                case "hour":
                    return TimeSpan.FromHours(value);
                case "minute":
                    return TimeSpan.FromMinutes(value);
                default:
                    return TimeSpan.FromSeconds(value);
            }
        }

        /// <summary>The span cut to whole units: 2 hours 5 minutes 30 seconds cut to Minute gives 2 hours 5 minutes.</summary>
        public static TimeSpan Floor(this TimeSpan span, TimeSpanUnit unit)
        {
            switch (unit)
            {
                case TimeSpanUnit.Day:
                    return TimeSpan.FromDays(Math.Truncate(span.TotalDays));
                case TimeSpanUnit.Hour:
                    return TimeSpan.FromHours(Math.Truncate(span.TotalHours));
                case TimeSpanUnit.Minute:
                    return TimeSpan.FromMinutes(Math.Truncate(span.TotalMinutes));
                default:
                    return TimeSpan.FromSeconds(Math.Truncate(span.TotalSeconds));
            }
        }
    }
}
