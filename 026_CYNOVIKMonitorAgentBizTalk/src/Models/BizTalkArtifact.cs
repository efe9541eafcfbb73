using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// A port or orchestration as the management database lists it; the tracking list and its save
    /// handle send ports, receive ports and orchestrations through this one shape.
    /// </summary>
    public abstract class BizTalkArtifact
    {
        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual int ApplicationId { get; set; }
        public virtual int PortStatus { get; set; }
        public virtual int Tracking { get; set; }
        public virtual int? HostId { get; set; }
        public virtual int AdapterId { get; set; }
        public virtual bool IsTwoWay { get; set; }
    }
}
