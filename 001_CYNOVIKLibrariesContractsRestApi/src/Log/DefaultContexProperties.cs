using System;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{

    /// <summary>
    /// Default context properties used in Publish Subscribe framework (PSF).
    /// </summary>
    [Obsolete("Use DefaultContextProperties instead", true)]
    public struct DefaultContexProperties
    {
        /// <summary>
        /// A common ID across the integration(s) that handles the complete business transaction.
        /// One suggestion could be the body ID or a combination of multiple keys (document + customer No + etc) if the enduier integration handles multiple documents.
        /// A good InterchangeID is part of the integration design and must be possible to key all activities in an complete business transaction.
        /// </summary>
        public static string InterchangeID = DefaultContextProperties.InterchangeID;

        /// <summary>
        /// Typically only used by system that sends message to BizTalk.
        /// An external created interchange ID, which is a key that can be used as a unique "business transaction key" across services.
        /// The logs will contain log event with this ID if present and B2B may search registrations on this as well, if they really need to find all logs for a specific order, customer etc.
        /// It could also be used if a external system calls Mule who calls BizTalk and uses the Mule created ID as an interchange id in the call to BizTalk.
        /// </summary>
        public static string InterchangeIDFromBizTalk = DefaultContextProperties.InterchangeIDFromBizTalk;

        /// <summary>
        /// The message type of the posted message.
        /// Typically the root node information i.e. "{urn}#{root node name}" or the SOAPAction of the message.
        /// Note that the "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType" element is always set as a BizTalk Context Property when reading from the database in BizTalk.
        /// </summary>
        public static string MessageTypeName = DefaultContextProperties.MessageTypeName;

        /// <summary>
        /// The message type of the posted message.
        /// Typically the root node information i.e. "{urn}#{root node name}" or the SOAPAction of the message.
        /// Note that the "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType" element is always set as a BizTalk Context Property when reading from the database in BizTalk.
        /// </summary>
        public static string MessageTypeNameFromBizTalk = DefaultContextProperties.MessageTypeNameFromBizTalk;

        /// <summary>
        /// Typically used by pipeline components, where it's hard to inject the context with the message type.
        /// Specifies where to extract the message type name from the posted body.
        /// Valid values are "Namespace" and "RootNode". The value is case sensitive.
        /// "Namespace" means that the UniformResourceName of the message type is extracted from the namespace of the root node.
        /// "RootNode" means that the root node name of the posted message body is extracted as the message type name.
        /// </summary>
        public static string MessageTypeExtractFromBody = DefaultContextProperties.MessageTypeExtractFromBody;

        /// <summary>
        /// A reference string to the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string RepositoryBinding = DefaultContextProperties.RepositoryBinding;

        /// <summary>
        /// A reference string to the integration in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string IntegrationName = DefaultContextProperties.IntegrationName;

        /// <summary>
        /// A reference string to the service in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ServiceName = DefaultContextProperties.ServiceName;

        /// <summary>
        /// A reference string to the service system in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ServiceSystemName = DefaultContextProperties.ServiceSystemName;

        /// <summary>
        /// A reference string to the service direction in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ServiceDirection = DefaultContextProperties.ServiceDirection;

        /// <summary>
        /// A reference string to the external service relation name in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ExternalServiceRelationName = DefaultContextProperties.ExternalServiceRelationName;

        /// <summary>
        /// A reference string to the external service relation system name in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ExternalServiceRelationSystemName = DefaultContextProperties.ExternalServiceRelationSystemName;

        /// <summary>
        /// A reference string to the internal service relation in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string InternalServiceRelationName = DefaultContextProperties.InternalServiceRelationName;

        /// <summary>
        /// A reference string to the internal service relation direction in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string InternalServiceRelationDirection = DefaultContextProperties.InternalServiceRelationDirection;

        /// <summary>
        /// A reference string to the contract in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ContractName = DefaultContextProperties.ContractName;

        /// <summary>
        /// A reference string to the contract system in the repository binding.
        /// Only needed in integration engines that don't read the repository dynamically from the database (like DataPower and Connect:Direct)
        /// </summary>
        public static string ContractSystemName = DefaultContextProperties.ContractSystemName;

        /// <summary>
        /// Only used to show a log messages in continued message at origin or in the Interchange Log Explorer
        /// The log text may include very short links to e.g. different systems or "open in whatever is being monitored".
        /// It follows the text that must be on "one line" to show correct in the Interchange Log Explorer and you can insert links like
        /// ==> Link text: LinkState="Link to something" $&lt;ID3&gt;$"1234"$&lt;/ID3&gt;$
        /// </summary>        
        public static string LogText = DefaultContextProperties.LogText;

        /// <summary>
        /// Only used in interfaces that doesn't log the state ("by themselves") but the LM can take the information and put it in a child interchange
        /// It may be to basic behaviors: "Start", "OK", "Warning" or "Error".
        /// It must be used if only the "state" is logged to a log event since it will "overwrite" the state from, let's say, a BizTalk-system
        /// </summary>
        public static string LogStatusId = DefaultContextProperties.LogStatusId;

        /// <summary>
        /// Sources Name.
        /// </summary>
        public static string SourceName = DefaultContextProperties.SourceName;

        /// <summary>
        /// Destinations Name.
        /// </summary>
        public static string DestinationName = DefaultContextProperties.DestinationName;

        /// <summary>
        /// Application generated interchange ID.
        /// </summary>
        public static string ApplicationInterchangeId = DefaultContextProperties.ApplicationInterchangeId;

        /// <summary>
        /// Processing Server Name.
        /// </summary>
        public static string ProcessingServerName = DefaultContextProperties.ProcessingServerName;

        /// <summary>
        /// File name.
        /// </summary>
        public static string Filename = DefaultContextProperties.Filename;

        /// <summary>
        /// File Path.
        /// </summary>
        public static string FullFilePath = DefaultContextProperties.FullFilePath;
    }
}
