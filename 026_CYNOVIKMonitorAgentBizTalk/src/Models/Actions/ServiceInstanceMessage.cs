/*
 * Pairs a service instance id with a message id that may be absent.
 */
using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models.Actions
{
    public class ServiceInstanceMessage
    {
        public Guid InstanceId { get; set; }
        public Guid? MessageId { get; set; }
    }
}
