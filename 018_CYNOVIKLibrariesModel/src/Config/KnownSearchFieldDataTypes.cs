using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Starts at 1; 0 is not a member, so an unset value matches no data type.
    /// </summary>
    public enum KnownSearchFieldDataTypes
    {
        Text = 1,

        Integer = 2,

        LongInteger = 3,

        RealNumberWith2Decimals = 4,

        GUID = 5,

        Double = 6,

        DateTimeWithOffset = 7,

        BitwiseInteger = 8
    }
}
