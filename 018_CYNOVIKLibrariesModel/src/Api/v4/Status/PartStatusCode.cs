using System;

namespace CYNOVIK.Libraries.Model.Api.v4.Status
{
    /// <summary>
    /// Composite members include the ERROR bit. HasFlag(ERROR) is true for ERROR, UNAVAILABLE (20)
    /// and CONNECTION_ERROR (36). Test exact equality first to tell them apart.
    /// </summary>
    [Flags]
    public enum PartStatusCode
    {
        /// <summary>
        /// OK is 0, so HasFlag(OK) is true for every value. Compare with == instead.
        /// </summary>
        OK = 0,

        INFORMATION = 1,

        WARNING = 2,

        ERROR = 4,

        CRITICAL = 8,

        UNAVAILABLE = 4 + 16, //(20, ERROR with property Unavailable set to true)

        CONNECTION_ERROR = 4 + 32 //(36, ERROR with property Connection Error set to true)
    }
}
