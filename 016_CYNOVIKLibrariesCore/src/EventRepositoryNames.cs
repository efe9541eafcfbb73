/*
 * Holds two static classes of string constants whose values are spelled exactly like their own
 * names, so callers refer to event detail fields and repository names without repeating literals.
 */
namespace CYNOVIK.Libraries.Core
{

    /// <summary>
    /// Keys for an event's detail fields; being const, these values are copied into calling code
    /// when it compiles, so changing one needs a rebuild of every assembly that uses it.
    /// </summary>
    public static class EventDetailNames
    {
        public const string SequenceNo = "SequenceNo";
        public const string EndPointDirection = "EndPointDirection";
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
    }

    /// <summary>
    /// Names of repositories; renaming a constant without changing its string leaves the text
    /// callers receive unchanged.
    /// </summary>
    public static class RepositoryNames
    {
        public const string MessageType = "MessageType";
        public const string Integrations = "Integrations";
        public const string Systems = "Systems";
        public const string Services = "Services";
        public const string EndPoint = "EndPoint";
    }
}
