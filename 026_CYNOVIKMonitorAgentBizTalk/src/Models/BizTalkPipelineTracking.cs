/*
 * Holds a pipeline's identity and its raw tracking image, and reads the administration console's
 * tracking choices from that image. All four TrackEvents properties go through HasFlag, so they
 * look only at the image's first byte and ignore any later bytes.
 */
using System;
using Microsoft.BizTalk.ExplorerOM;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// A pipeline with its tracking image (StaticTrackingInfo.imgData); the first byte holds the
    /// PipelineTrackingTypes flags the administration console sets.
    /// </summary>
    public class BizTalkPipelineTracking
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public short Category { get; set; }
        public byte[] Tracking { get; set; }
        public int ApplicationId { get; set; }
        public string Version { get; set; }

        private bool HasFlag(PipelineTrackingTypes flag)
        {
            // A null or empty image gives false for every flag instead of throwing, so an
            // untracked pipeline reads as tracking nothing.
            return Tracking != null && Tracking.Length > 0 && ((PipelineTrackingTypes)Tracking[0]).HasFlag(flag);
        }

        public bool TrackEvents_PortStartAndEndEvents => HasFlag(PipelineTrackingTypes.ServiceStartEnd);
        public bool TrackEvents_MessageSendAndReceiveEvents => HasFlag(PipelineTrackingTypes.MessageSendReceive);
        public bool TrackEvents_MessageBeforePipelineProcessing => HasFlag(PipelineTrackingTypes.InboundMessageBody);
        public bool TrackEvents_MessageAfterPipelineProcessing => HasFlag(PipelineTrackingTypes.OutboundMessageBody);
    }
}
