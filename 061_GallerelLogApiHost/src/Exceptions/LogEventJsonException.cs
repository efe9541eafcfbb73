using System;

namespace Gallerel.LogApiHost.Exceptions
{
    /// <summary>
    /// A posted Log Event that is empty or not readable as JSON; its message goes back to the
    /// caller in the receipt.
    /// </summary>
    public class LogEventJsonException : Exception
    {
        public LogEventJsonException(string message)
            : base(message)
        {
        }
    }
}
