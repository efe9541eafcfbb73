using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// An event logged by a log agent: where and when it passed, its status and its message.
    /// </summary>
    [Serializable]
    public class Event
    {
        #region Public Properties

        public Guid EventId { get; set; }

        public DateTimeOffset LogDateTime { get; set; }

        /// <summary>
        /// The LogAgentValueId of the log agent that logged the event.
        /// </summary>
        public int AgentSourceId { get; set; }

        public long EventNumber { get; set; }

        public long SequenceNo { get; set; }

        public string LogText { get; set; }

        public long LogStatusId { get; set; }

        public LogStatusCode LogStatusCode { get; set; }

        public int? ReceiptStatusId { get; set; }

        public Guid ServiceInstanceActivityId { get; set; }

        public string ProcessingMachineName { get; set; }

        public string ProcessName { get; set; }

        public string ProcessingModuleName { get; set; }

        public string ProcessingModuleType { get; set; }

        public int? ProcessingTime { get; set; }

        public string ApplicationInterchangeId { get; set; }

        public Guid? LocalInterchangeId { get; set; }

        public Guid? MessageGuid { get; set; }

        public int? EndpointId { get; set; }

        public string EndpointName { get; set; }

        public string EndpointUri { get; set; }

        /// <summary>
        /// A Direction and an EndPointType value.
        /// </summary>
        public int EndpointDirection { get; set; }

        public int EndpointTypeId { get; set; }

        public EventDirection? EventDirection { get; set; }

        public int? MessageTypeId { get; set; }

        public string OriginalMessageTypeName { get; set; }

        public ProcessingState ProcessingState { get; set; }

        /// <summary>
        /// ProcessingState as its number.
        /// </summary>
        [JsonIgnore]
        public int ProcessingStateValue
        {
            get { return (int)ProcessingState; }
            set { ProcessingState = (ProcessingState)value; }
        }

        public int? NumberOfMessageBodies { get; set; }

        /// <summary>
        /// Total size of the bodies.
        /// </summary>
        public long? Size { get; set; }

        #endregion
    }
}
