using System;

namespace VALRITO.Models.Generic.Base.Time
{
    /// <summary>
    /// A daily window between two times of day (Start before End, both within one day).
    /// </summary>
    public class Interval
    {
        public Interval(TimeSpan start, TimeSpan end)
        {
            Start = start;
            End = end;
        }

        public TimeSpan Start { get; }

        public TimeSpan End { get; }

        public bool IsWithinInterval(TimeSpan timeOfDay)
        {
            return timeOfDay >= Start && timeOfDay < End;
        }

        /// <summary>
        /// The time left from timeOfDay until the window next starts (today, or else tomorrow).
        /// </summary>
        public TimeSpan NextStart(TimeSpan timeOfDay)
        {
            return timeOfDay < Start ? Start - timeOfDay : Start + TimeSpan.FromDays(1) - timeOfDay;
        }
    }
}
