namespace CYNOVIK.Libraries.Model.Config
{
    public enum TimeUnit
    {
        Seconds,

        Minutes,

        Hours,

        Days,

        Weeks,

        Months,

        Years,

        /// <summary>
        /// Singular spellings used by callers for the same units.
        /// </summary>
        Second = Seconds,
        Minute = Minutes,
        Hour = Hours,
        Day = Days,
        Week = Weeks,
        Month = Months,
        Year = Years
    }
}
