using System;

namespace VALRITO.Models.Generic.Base.Time
{
    /// <summary>
    /// A period from Start to End.
    /// </summary>
    public class DateTimeRange
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }
}
