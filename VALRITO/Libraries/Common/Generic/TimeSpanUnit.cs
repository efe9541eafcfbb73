namespace VALRITO.Libraries.Common.Generic
{
    /// <summary>The unit TimeSpans.Floor cuts a span to.</summary>
    public enum TimeSpanUnit
    {
        Day,
        Hour,
        Minute,
        Second
    }
}
