/*
 * Holds property keys as strings of the form namespace#name. Most use the IM.DefaultProperties/1.0
 * namespace, and a few use the BizTalk 2003 system-properties namespace. The struct carries no
 * instance state: code reads its static fields to name a property by key.
 */
namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    public struct DefaultContexProperties
    {
        public static string InterchangeID = "IM.DefaultProperties/1.0#InterchangeID";

        /// <summary>
        /// Same name part as InterchangeID, but in the BizTalk system-properties namespace.
        /// </summary>
        public static string InterchangeIDFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeID";

        public static string MessageTypeName = "IM.DefaultProperties/1.0#MessageTypeName";

        /// <summary>
        /// Its name part is MessageType, not MessageTypeName as in the IM key.
        /// </summary>
        public static string MessageTypeNameFromBizTalk = "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageType";
        
        public static string MessageTypeExtractFromBody = "IM.DefaultProperties/1.0#MessageTypeExtractFromBody";

        public static string IntegrationName = "IM.DefaultProperties/1.0#IntegrationName";

        public static string LogText = "IM.DefaultProperties/1.0#LogText";

        public static string LogStatusId = "IM.DefaultProperties/1.0#LogStatusId";

        public static string SourceName = "IM.DefaultProperties/1.0#SourceName";

        public static string DestinationName = "IM.DefaultProperties/1.0#DestinationName";

        public static string ApplicationInterchangeId = "IM.DefaultProperties/1.0#ApplicationInterchageId";

        public static string ProcessingServerName = "IM.DefaultProperties/1.0#ProcessingServerName";
    }
}
