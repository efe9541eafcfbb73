/*
 * Holds one row of message box counts: a service's id, name, instance status and instance count.
 */
#region

using System;

#endregion

namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    public class MsgBoxServiceInstances
    {
        public Guid ServiceID { get; set; }
        public string Name { get; set; }
        public int InstanceStatus { get; set; }
        public int Count { get; set; }
    }
}
