/*
 * Holds the keys used to read and write context properties for logging, each written as a
 * namespace, a '#' and a property name. Most keys share the IM.DefaultProperties/1.0 namespace.
 * InterchangeID and MessageTypeName each have a second key in the BizTalk 2003 system-properties
 * namespace. Several trailing names (LogText, LogStatusId, ApplicationInterchangeId) match
 * property names on Event.
 */
namespace CYNOVIK.Libraries.Contracts.LogApi.Data
{
    /// <summary>
    /// The struct has no instance fields, so an instance carries nothing; all use goes through the
    /// static members.
    /// </summary>
    public struct DefaultContexProperties
    {
        public static string InterchangeID = "IM.DefaultProperties/1.0#InterchangeID";
        public static string InterchangeIDFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeID";

            public static string MessageTypeName = "IM.DefaultProperties/1.0#MessageTypeName";
            /// <summary>
            /// The BizTalk property is named MessageType, not MessageTypeName, so it differs from
            /// its IM counterpart in name as well as namespace.
            /// </summary>
            public static string MessageTypeNameFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType";

            /// <summary>
            /// Unlike the keys above it, this one has no BizTalk pair.
            /// </summary>
            public static string MessageTypeExtractFromBody = "IM.DefaultProperties/1.0#MessageTypeExtractFromBody";

            public static string RepositoryBinding = "IM.DefaultProperties/1.0#RepositoryBinding";

        public static string IntegrationName = "IM.DefaultProperties/1.0#IntegrationName";
        public static string ServiceName = "IM.DefaultProperties/1.0#ServiceName";
        public static string ServiceSystemName = "IM.DefaultProperties/1.0#ServiceSystemName";
        public static string ServiceDirection = "IM.DefaultProperties/1.0#ServiceDirection";

        public static string ExternalServiceRelationName = "IM.DefaultProperties/1.0#ExternalServiceRelationName";
        public static string ExternalServiceRelationSystemName = "IM.DefaultProperties/1.0#ExternalServiceRelationSystemName";

        public static string InternalServiceRelationName = "IM.DefaultProperties/1.0#InternalServiceRelationName";
        public static string InternalServiceRelationDirection = "IM.DefaultProperties/1.0#InternalServiceRelationDirection";

        public static string ContractName = "IM.DefaultProperties/1.0#ContractName";
        public static string ContractSystemName = "IM.DefaultProperties/1.0#ContractSystemName";

        public static string LogText = "IM.DefaultProperties/1.0#LogText";
        public static string LogStatusId = "IM.DefaultProperties/1.0#LogStatusId";
        public static string SourceName = "IM.DefaultProperties/1.0#SourceName";
        public static string DestinationName = "IM.DefaultProperties/1.0#DestinationName";
        public static string ApplicationInterchangeId = "IM.DefaultProperties/1.0#ApplicationInterchangeId";

        /// <summary>
        /// These three describe where a message was processed, and the file it came from if there
        /// was one.
        /// </summary>
        public static string ProcessingServerName = "IM.DefaultProperties/1.0#ProcessingServerName";
        public static string Filename = "IM.DefaultProperties/1.0#Filename";
        public static string FullFilePath = "IM.DefaultProperties/1.0#FullFilePath";
    }
}
