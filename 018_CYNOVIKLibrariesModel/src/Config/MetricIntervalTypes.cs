using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Interval bits can be combined, e.g. Daily | Fixed_TimeOfDay = 0x12.
    /// </summary>
    [Flags]
    public enum MetricIntervalTypes
    {
        None = 0x00000000,
        Hourly = 0x00000001,
        Daily = 0x00000002,
        Monthly = 0x00000004,
        Yearly = 0x00000008,
        Fixed_TimeOfDay = 0x00000010,
        /// <summary>
        /// Second and Minute are finer intervals; Hour and Day are the other spellings of Hourly
        /// and Daily.
        /// </summary>
        Second = 0x00000040,
        Minute = 0x00000080,
        Hour = Hourly,
        Day = Daily,
        Fixed_DayOfMonth = 0x00000020
    }
}
