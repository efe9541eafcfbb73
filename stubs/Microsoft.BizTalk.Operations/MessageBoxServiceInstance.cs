// Stand-in for Microsoft.BizTalk.Operations.MessageBoxServiceInstance (BizTalk Server's operations API, not served by any registry).
using System;
using System.Collections.Generic;

namespace Microsoft.BizTalk.Operations
{
    /// <summary>A service instance in the message box, as instances.json of the group folder holds it.</summary>
    public class MessageBoxServiceInstance
    {
        public Guid ID { get; set; }
        public string Application { get; set; }
        public ServiceClass Class { get; set; }
        public InstanceStatus InstanceStatus { get; set; }
        public Guid ServiceTypeID { get; set; }
        public string ServiceType { get; set; }
        public string URI { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public int ErrorCategory { get; set; }
        public string ErrorProcessingServer { get; set; }
        public string Adapter { get; set; }
        public string HostName { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime SuspendTime { get; set; }
        public List<BizTalkMessage> Messages { get; set; } = new List<BizTalkMessage>();
    }
}
