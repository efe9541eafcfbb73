using System;
using System.Collections.Generic;
using System.Globalization;

namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>
    /// Time span and date texts for people.
    /// </summary>
    public static class TimeSpans
    {
        /// <summary>
        /// The span in words, largest units first, e.g. "1 day 2 hours 5 minutes"; decimals gives
        /// the digits of the seconds (0 for whole seconds). A zero span reads "0 seconds".
        /// </summary>
        public static string ToReadableString(this TimeSpan span, int decimals = 0)
        {
            var parts = new List<string>();
            if (span.Duration().Days > 0) parts.Add(Plural(span.Duration().Days, "day"));
            if (span.Duration().Hours > 0) parts.Add(Plural(span.Duration().Hours, "hour"));
            if (span.Duration().Minutes > 0) parts.Add(Plural(span.Duration().Minutes, "minute"));
            var seconds = Math.Round(span.Duration().Seconds + span.Duration().Milliseconds / 1000.0, decimals);
            if (seconds > 0 || parts.Count == 0)
                parts.Add(seconds.ToString(CultureInfo.InvariantCulture) + (seconds == 1 ? " second" : " seconds"));

            return (span < TimeSpan.Zero ? "-" : "") + string.Join(" ", parts);
        }

        /// <summary>
        /// The date and time in the culture's short date and long time form (the current culture
        /// when the name is empty or unknown).
        /// </summary>
        public static string ToFormatedDateTime(this DateTime dateTime, string cultureInfo)
        {
            CultureInfo culture;
            try
            {
                culture = string.IsNullOrEmpty(cultureInfo) ? CultureInfo.CurrentCulture : new CultureInfo(cultureInfo);
            }
            catch (CultureNotFoundException)
            {
                culture = CultureInfo.CurrentCulture;
            }

            return dateTime.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.LongTimePattern, culture);
        }

        private static string Plural(int value, string unit)
        {
            return value + " " + unit + (value == 1 ? "" : "s");
        }
    }
}
