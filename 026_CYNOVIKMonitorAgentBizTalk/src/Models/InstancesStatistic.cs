using System;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data.Interfaces;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>How many instances of one service of an application are in each state at one time.</summary>
    public class InstancesStatistic : IStatistic
    {
        public DateTime LogDateTime { get; set; }
        public int ApplicationId { get; set; }
        public Guid ServiceId { get; set; }
        public int SuspendedResumableInstances { get; set; }
        public int SuspendedNotResumableInstances { get; set; }
        public int ActiveInstances { get; set; }
        public int DehydratedOrchestrationInstances { get; set; }
        public int ScheduledInstances { get; set; }
        public int ReadyToRunInstances { get; set; }
    }
}
