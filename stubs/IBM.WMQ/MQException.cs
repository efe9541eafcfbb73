// Stands in for the IBM MQ classes for .NET (IBM.WMQ), which neither Debian nor the package registry serves.
// Queue managers and their queues are kept in a folder on this machine (see MQQueueManager.cs).
using System;

namespace IBM.WMQ
{
    public class MQException : Exception
    {
        public MQException(int completionCode, int reasonCode)
            : base(string.Format("MQRC {0} (completion code {1})", reasonCode, completionCode))
        {
            CompletionCode = completionCode;
            ReasonCode = reasonCode;
        }

        public int CompletionCode { get; private set; }

        public int ReasonCode { get; private set; }
    }
}
