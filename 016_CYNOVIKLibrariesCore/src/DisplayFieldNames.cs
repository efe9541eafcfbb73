#region Using Directives


#endregion

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// This class contains the Display Field Names.
    /// </summary>
    public static class DisplayFieldNames
    {
        /// <summary>
        /// Sequence number.
        /// </summary>
        public const string SequenceNo = "SequenceNo";

        /// <summary>
        /// End Point Direction.
        /// </summary>
        public const string EndPointDirection = "EndPointDirection";

        /// <summary>
        /// End point name.
        /// </summary>
        public const string EndPointName = "EndPointName";

        /// <summary>
        /// End point URI.
        /// </summary>
        public const string EndPointURI = "EndPointURI";

        /// <summary>
        /// Event number.
        /// </summary>
        public const string EventNumber = "EventNumber";

        /// <summary>
        /// Local Interchange Id.
        /// </summary>
        public const string LocalInterchangeId = "LocalInterchangeId";

        /// <summary>
        /// Agent source Id.
        /// </summary>
        public const string AgentSourceId = "AgentSourceId";

        /// <summary>
        /// Logging date time.
        /// </summary>
        public const string LogDateTime = "LogDateTime";

        /// <summary>
        /// Logging status Id.
        /// </summary>
        public const string LogStatusId = "LogStatusId";

        /// <summary>
        /// Logging text.
        /// </summary>
        public const string LogText = "LogText";

        /// <summary>
        /// Original message type.
        /// </summary>
        public const string OriginalMessageTypeName = "OriginalMessageTypeName";

        /// <summary>
        /// Name of the process carried out.
        /// </summary>
        public const string ProcessName = "ProcessName";

        /// <summary>
        /// Machine name on which the process was carried out.
        /// </summary>
        public const string ProcessingMachineName = "ProcessingMachineName";

        /// <summary>
        /// Module that processed the event.
        /// </summary>
        public const string ProcessingModuleName = "ProcessingModuleName";

        /// <summary>
        /// The state of processing.
        /// </summary>
        public const string ProcessingState = "ProcessingState";

        /// <summary>
        /// Processing time.
        /// </summary>
        public const string ProcessingTime = "ProcessingTime";

        /// <summary>
        /// (Sender or Receiver) type of processing module.
        /// </summary>
        public const string ProcessingModuleType = "ProcessingModuleType";

        /// <summary>
        /// Unique Id of a single high-level activity in the event to which this activity belongs.
        /// </summary>
        public const string ServiceInstanceActivityId = "ServiceInstanceActivityId";

        /// <summary>
        /// Size of the file processed.
        /// </summary>
        public const string Size = "Size";

        /// <summary>
        /// Interchange Id passed by sender adapter.
        /// </summary>
        public const string ApplicationInterchangeId = "ApplicationInterchangeId";
    }
}
