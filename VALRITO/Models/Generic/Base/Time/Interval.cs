using System;

namespace VALRITO.Models.Generic.Base.Time
{
    /// <summary>
    /// A daily window between two times of day: the start is inside the window, the end is not.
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
        /// The time from the given time of day to the next start of the window (today's when it is
        /// still ahead, else tomorrow's).
        /// </summary>
        public TimeSpan NextStart(TimeSpan timeOfDay)
        {
            return timeOfDay < Start ? Start - timeOfDay : Start + TimeSpan.FromDays(1) - timeOfDay;
        }
    }
}
