/*
 * One row of counts: how many instances of a service have the given status code.
 */
using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class MsgBoxServiceInstances
    {
        public Guid ServiceID { get; set; }

        public string Name { get; set; }

        public int InstanceStatus { get; set; }

        public int Count { get; set; }
    }
}
