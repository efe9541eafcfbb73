// Stand-in for Microsoft.BizTalk.ExplorerOM.SendPort (BizTalk Server's catalog object model, not served by any registry).
using System;
using System.Collections.Generic;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// Unlike the ExplorerOM class, it has no send or receive pipeline and no IsDynamic.
    /// </summary>
    public class SendPort : Artifact
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public PortStatus Status { get; set; }
        public TrackingTypes Tracking { get; set; }
        public bool IsTwoWay { get; set; }
        public string Filter { get; set; }
        public string CustomData { get; set; }
        public int Priority { get; set; }
        public bool RouteFailedMessage { get; set; }
        public bool StopSendingOnFailure { get; set; }
        public CertificateInfo EncryptionCert { get; set; }
        public List<Transform> InboundTransforms { get; set; }
        public List<Transform> OutboundTransforms { get; set; }
        public TransportInfo PrimaryTransport { get; set; }
        public TransportInfo SecondaryTransport { get; set; }
    }
}
