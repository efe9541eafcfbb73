// Stand-in for Microsoft.BizTalk.ExplorerOM.TransportInfo (BizTalk Server's catalog object model, not served by any registry).
using System;

namespace Microsoft.BizTalk.ExplorerOM
{
    public class TransportInfo
    {
        public string Address { get; set; }
        public ProtocolType TransportType { get; set; }
        public string TransportTypeData { get; set; }
        public SendHandler SendHandler { get; set; }
        public int RetryCount { get; set; }
        public int RetryInterval { get; set; }
        public NotificationTypes DeliveryNotification { get; set; }
        public bool OrderedDelivery { get; set; }
        public bool Primary { get; set; }
        public bool ServiceWindowEnabled { get; set; }
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
    }
}
