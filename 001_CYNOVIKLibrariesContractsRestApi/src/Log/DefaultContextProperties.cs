/*
 * Collects the string keys under which a log event's context properties are stored and read, each
 * made of a namespace, a '#' and a property name. The keys are compile-time constants, so code
 * compiled against them carries the strings itself and must be rebuilt when a value here changes.
 */
namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Context property keys of a LogEvent's Context (the replacement of DefaultContexProperties).
    /// The "FromBizTalk" keys use the BizTalk system-properties namespace, the rest the IM default
    /// namespace; a key must match the sender's string exactly.
    /// </summary>
    public static class DefaultContextProperties
    {
        /// <summary>
        /// InterchangeID and InterchangeIDFromBizTalk end in the same name but are different
        /// strings, so an entry stored under one is never found under the other.
        /// </summary>
        public const string InterchangeID = "IM.DefaultProperties/1.0#InterchangeID";
        public const string InterchangeIDFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeID";

        public const string MessageTypeName = "IM.DefaultProperties/1.0#MessageTypeName";
        /// <summary>
        /// Unlike its partner above, this key ends in MessageType rather than MessageTypeName, so
        /// the pair also differs after the '#'.
        /// </summary>
        public const string MessageTypeNameFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType";
        public const string MessageTypeExtractFromBody = "IM.DefaultProperties/1.0#MessageTypeExtractFromBody";

        /// <summary>
        /// Every key below uses the same namespace prefix as InterchangeID, and each is unique, so
        /// no two properties share an entry.
        /// </summary>
        public const string RepositoryBinding = "IM.DefaultProperties/1.0#RepositoryBinding";
        public const string IntegrationName = "IM.DefaultProperties/1.0#IntegrationName";
        public const string ServiceName = "IM.DefaultProperties/1.0#ServiceName";
        public const string ServiceSystemName = "IM.DefaultProperties/1.0#ServiceSystemName";
        public const string ServiceDirection = "IM.DefaultProperties/1.0#ServiceDirection";
        public const string ExternalServiceRelationName = "IM.DefaultProperties/1.0#ExternalServiceRelationName";
        public const string ExternalServiceRelationSystemName = "IM.DefaultProperties/1.0#ExternalServiceRelationSystemName";
        public const string InternalServiceRelationName = "IM.DefaultProperties/1.0#InternalServiceRelationName";
        public const string InternalServiceRelationDirection = "IM.DefaultProperties/1.0#InternalServiceRelationDirection";
        public const string ContractName = "IM.DefaultProperties/1.0#ContractName";
        public const string ContractSystemName = "IM.DefaultProperties/1.0#ContractSystemName";

        public const string LogText = "IM.DefaultProperties/1.0#LogText";
        public const string LogStatusId = "IM.DefaultProperties/1.0#LogStatusId";
        public const string SourceName = "IM.DefaultProperties/1.0#SourceName";
        public const string DestinationName = "IM.DefaultProperties/1.0#DestinationName";
        public const string ApplicationInterchangeId = "IM.DefaultProperties/1.0#ApplicationInterchangeId";
        public const string ProcessingServerName = "IM.DefaultProperties/1.0#ProcessingServerName";
        public const string Filename = "IM.DefaultProperties/1.0#Filename";
        public const string FullFilePath = "IM.DefaultProperties/1.0#FullFilePath";
    }
}
