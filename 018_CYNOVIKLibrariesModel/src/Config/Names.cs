/*
 * Holds string constants that name event detail, event comment and resource detail fields, each
 * string equal to its identifier. It also defines MonitorStatusCode, where aliases share values
 * with the upper-case names. So a comparison by value treats, for example, Warning and WARNING as
 * the same status.
 */
using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Event detail field names; each string equals its identifier, so renaming a constant leaves
    /// its stored value unchanged unless the string is edited too.
    /// </summary>
    public static class EventDetailNames
    {
        public const string SequenceNo = "SequenceNo";

        public const string EndPointDirection = "EndPointDirection";

        public const string EventDirection = "EventDirection";

        public const string EndPointName = "EndPointName";

        public const string EndPointURI = "EndPointURI";

        public const string EventNumber = "EventNumber";

        public const string LocalInterchangeId = "LocalInterchangeId";

        public const string AgentSourceId = "AgentSourceId";

        public const string LogDateTime = "LogDateTime";

        public const string LogStatusId = "LogStatusId";

        public const string LogText = "LogText";

        public const string OriginalMessageTypeName = "OriginalMessageTypeName";

        public const string ProcessName = "ProcessName";

        public const string ProcessingMachineName = "ProcessingMachineName";

        public const string ProcessingModuleName = "ProcessingModuleName";

        public const string ProcessingState = "ProcessingState";

        public const string ProcessingTime = "ProcessingTime";

        public const string ProcessingModuleType = "ProcessingModuleType";

        public const string ServiceInstanceActivityId = "ServiceInstanceActivityId";

        public const string Size = "Size";

        public const string ApplicationInterchangeId = "ApplicationInterchangeId";

        public const string ServiceInstanceSequenceNo = "ServiceInstanceSequenceNo";

        public const string ReceiptStatusId = "ReceiptStatusId";

        public const string MessageGuid = "MessageGuid";

        public const string EventId = "EventId";
    }

    /// <summary>
    /// Event comment field names; Text and TextLatest are separate entries.
    /// </summary>
    public static class EventCommentNames
    {
        public const string CreatedBy = "CreatedBy";

        public const string Created = "Created";

        public const string Text = "Text";

        public const string TextLatest = "TextLatest";
    }

    /// <summary>
    /// Resource detail field names; StatusCode, Name, Description, LogText and ErrorCode match
    /// IResource property names.
    /// </summary>
    public static class ResourceDetailNames
    {
        public const string StatusCode = "StatusCode";

        public const string Name = "Name";

        public const string Description = "Description";

        public const string MonitorAgent = "MonitorAgent";

        public const string Category = "Category";

        public const string Application = "Application";

        public const string LogText = "LogText";

        public const string ErrorCode = "ErrorCode";
    }


    [Serializable]
    public enum MonitorStatusCode
    {
        /// <summary>
        /// No status yet; lower than every status.
        /// </summary>
        NotSet = -1,

        /// <summary>
        /// OK follows NotSet (-1), so it takes 0 and the rest follow in order: WARNING 1, ERROR 2,
        /// UNAVAILABLE 3, CONNECTION_ERROR 4. This differs from PartStatusCode, where ERROR is 4
        /// and the values combine as flags.
        /// </summary>
        OK,

        WARNING,

        ERROR,

        UNAVAILABLE,

        CONNECTION_ERROR,

        /// <summary>
        /// The spellings the monitoring service uses for the same statuses.
        /// </summary>
        Information = OK,
        /// <summary>
        /// An alias has the same value as its upper-case name, so Enum.ToString may print either.
        /// </summary>
        Warning = WARNING,
        Error = ERROR,
        /// <summary>
        /// NotAvailable and SourceUnavailable both equal UNAVAILABLE, which is 3.
        /// </summary>
        NotAvailable = UNAVAILABLE,
        SourceUnavailable = UNAVAILABLE,
        /// <summary>
        /// NoConnectionMonitorAgent and SourceError both equal CONNECTION_ERROR, which is 4.
        /// </summary>
        NoConnectionMonitorAgent = CONNECTION_ERROR,
        SourceError = CONNECTION_ERROR
    }
}
