using Microsoft.BizTalk.ExplorerOM;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// Tracking flags of one port, split into message-body tracking and tracked-property tracking
    /// before and after each pipeline.
    /// </summary>
    public class Tracking : PropertyObject
    {
        /* Base */
        public string PortName;
        public bool IsTwoWay;

        public bool IsSend;

        /* Visibility: Tracking messages through the pipeline. */
        /* Receive Location, Send Port & Send Port Group */
        public bool AfterReceivePipeline;
        public bool AfterSendPipeline;
        public bool BeforeReceivePipeline;
        public bool BeforeSendPipeline;

        /* Visibility: Track tracked properties - Send Port & SendPort Group */
        public bool TrackPropertiesAfterReceivePipeline;
        public bool TrackPropertiesAfterSendPipeline;
        public bool TrackPropertiesBeforeReceivePipeline;
        public bool TrackPropertiesBeforeSendPipeline;

        public List<object> ReceiveLocations { get; set; }
    }
}
