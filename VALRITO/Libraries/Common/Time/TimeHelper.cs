namespace VALRITO.Libraries.Common.Time
{
    /// <summary>
    /// Converts the seconds and minutes of the settings into the milliseconds timers and work
    /// items count in.
    /// </summary>
    public static class TimeHelper
    {
        public static double SecondsToMilliseconds(double seconds)
        {
            return seconds * 1000;
        }

        public static double MinutesToMilliseconds(double minutes)
        {
            return minutes * 60 * 1000;
        }
    }
}
