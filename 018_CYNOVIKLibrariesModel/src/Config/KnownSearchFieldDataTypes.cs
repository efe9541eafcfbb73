using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// 0 is None, so an unset value matches no data type.
    /// </summary>
    public enum KnownSearchFieldDataTypes
    {
        None = 0,

        Text = 1,

        Integer = 2,

        LongInteger = 3,

        RealNumberWith2Decimals = 4,

        GUID = 5,

        Double = 6,

        DateTimeWithOffset = 7,

        /// <summary>
        /// The spellings the search helpers use for the same data types.
        /// </summary>
        NVARCHAR = Text,
        String = Text,
        INT = Integer,
        Int = Integer,
        BIG_INT = LongInteger,
        Long = LongInteger,
        NUMERIC = RealNumberWith2Decimals,
        Guid = GUID,
        Real2Decimals = RealNumberWith2Decimals,
        Float = RealNumberWith2Decimals,
        FLOAT = Double,
        DATE_TIME_OFFSET = DateTimeWithOffset,
        DateTimeOffset = DateTimeWithOffset,
        MULTIPE = BitwiseInteger,

        BitwiseInteger = 8
    }
}
