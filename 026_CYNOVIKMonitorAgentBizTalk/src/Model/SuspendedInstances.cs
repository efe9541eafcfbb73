/*
 * Wraps a list of service instances, which the constructor starts empty rather than null.
 */
#region

using System.Collections.Generic;

#endregion



namespace CYNOVIK.MonitorAgent.BizTalk.Model
{
    public class SuspendedInstances
    {
        public SuspendedInstances()
        {
            List = new List<ServiceInstance>();
        }
        public List<ServiceInstance> List { get; set; }
    }
}
