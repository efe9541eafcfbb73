// Stand-in for Microsoft.BizTalk.ExplorerOM.ReceiveLocation (BizTalk Server's catalog object model, not served by any registry).
using System;
using Newtonsoft.Json;

namespace Microsoft.BizTalk.ExplorerOM
{
    /// <summary>
    /// Unlike the ExplorerOM class, it has no transport type, receive pipeline or receive handler.
    /// </summary>
    public class ReceiveLocation
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enable { get; set; }
        public string Address { get; set; }
        public string PublicAddress { get; set; }
        public string CustomData { get; set; }
        public CertificateInfo EncryptionCert { get; set; }
        public Fragmentation FragmentMessages { get; set; }
        public bool IsPrimary { get; set; }
        public DateTime StartDate { get; set; }
        public bool StartDateEnabled { get; set; }
        public DateTime EndDate { get; set; }
        public bool EndDateEnabled { get; set; }
        public DateTime FromTime { get; set; }
        public DateTime ToTime { get; set; }
        public bool ServiceWindowEnabled { get; set; }

        [JsonIgnore] public ReceivePort ReceivePort { get; internal set; }
    }
}
