/*
 * Holds a send port's identity, application, status, tracking, host and adapter settings by
 * overriding the matching BizTalkArtifact properties with auto-properties.
 */
using System;
using Microsoft.BizTalk.ExplorerOM;
using CYNOVIK.MonitorAgent.BizTalk.Models.Interfaces;
using ICSharpCode.SharpZipLib.Zip;
using VALRITO.Libraries.Service;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data;
using System.Linq.Expressions;
using System.IO.MemoryMappedFiles;
using System.Transactions;
using System.ServiceModel;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkSendPort : BizTalkArtifact
    {
        public override Guid Id { get; set; }
        public override string Name { get; set; }
        public override string Description { get; set; }
        public override int ApplicationId { get; set; }
        public override int PortStatus { get; set; }
        public override int Tracking { get; set; }
        /// <summary>
        /// HostId is nullable, so a send port can carry no host, while AdapterId is always a plain
        /// int.
        /// </summary>
        public override int? HostId { get; set; }
        public override int AdapterId { get; set; }
        public override bool IsTwoWay { get; set; }
    }
}
