/*
 * Holds one ActiveMQ message's id, timestamp and size as plain settable properties, with no
 * behaviour of its own.
 */
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;

using System;

namespace CYNOVIK.MonitorAgent.MessageQueue.Models.Data
{
    public class InternalActiveMQMessage
    {
        public string MessageId { get; set; }

        public DateTime Timestamp { get; set; }

        public double Size { get; set; }
    }
}
