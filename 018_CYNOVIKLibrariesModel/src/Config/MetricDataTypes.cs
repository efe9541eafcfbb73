using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Holds the possible datatype for metrics.
    /// </summary>
    public enum MetricDataTypes
    {
        /// <summary>
        /// Undefined is 0, so an unset data type means Undefined.
        /// </summary>
        Undefined = 0,
        Integer = 1,
        Long = 2,
        UnsignedFloat = 3,
        Double = 4,
        DateTime = 5,
        String = 6,
        Boolean = 7,
        Int = Integer,
        Int64 = Long,
        Decimal = 8
    }
}
