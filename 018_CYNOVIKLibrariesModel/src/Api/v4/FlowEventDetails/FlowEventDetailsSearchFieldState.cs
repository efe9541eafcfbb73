/*
 * Flag states that a search field can carry.
 */
using System;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails
{
    /// <summary>
    /// Each value is its own power of two, so states OR together; for example OK | Global gives 1 +
    /// 16 = 17.
    /// </summary>
    [Flags]
    public enum FlowEventDetailsSearchFieldState
    {
        OK = 1,
        Warning = 2,
        Error = 4,
        Processed = 8,
        Global = 16,
        Optional = 32,
        Hidden = 64
    }
}
