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

        Years
    }
}
