/*
 * Defines one log record sent to the log API, serialized by DataContractSerializer under the
 * declared namespace. Members marked IsRequired=true must appear in incoming XML, or
 * deserialization throws. Optional members keep their defaults when absent: null for references
 * and Guid.Empty for Guids. Because the class implements IExtensibleDataObject, elements it does
 * not declare go into ExtensionData and are written back out when the object is serialized again.
 */
using System;
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.LogApi.Data
{
    [DataContract(Namespace = "http://schemas.logvendor.example/LogApi/2012/1")]
    public class Event : IExtensibleDataObject
    {
        [DataMember(IsRequired = true)]
        public DateTime LogDateTime { get; set; }

        [DataMember(IsRequired = true)]
        public string EndPointName { get; set; }

        [DataMember(IsRequired = true)]
        public string EndPointUri { get; set; }

        [DataMember(IsRequired = true)]
        public EndPointDirection EndPointDirection { get; set; }

        [DataMember(IsRequired = false)]
        public EndPointType EndPointType { get; set; }

        [DataMember(IsRequired = true)]
        public string ProcessingUser { get; set; }

        /// <summary>
        /// LogEvent also takes a separate logAgentId argument, so the agent id travels twice.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int LogAgentId { get; set; }

        [DataMember(IsRequired = false)]
        public long SequenceNo { get; set; }

        [DataMember(IsRequired = false)]
        public long EventNumber { get; set; }

        [DataMember(IsRequired = false)]
        public string LogText { get; set; }

        [DataMember(IsRequired = false)]
        public string ApplicationInterchangeId { get; set; }

        [DataMember(IsRequired = false)]
        public Guid LocalInterchangeId { get; set; }

        /// <summary>
        /// This is an int rather than the LogStatus enum, so any number passes the contract.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int LogStatusId { get; set; }

        [DataMember(IsRequired = false)]
        public string ProcessName { get; set; }

        [DataMember(IsRequired = false)]
        public string ProcessingMachineName { get; set; }

        [DataMember(IsRequired = false)]
        public string ProcessingModuleName { get; set; }

        [DataMember(IsRequired = false)]
        public string ProcessingModuleType { get; set; }

        [DataMember(IsRequired = false)]
        public Guid ServiceInstanceActivityId { get; set; }

        /// <summary>
        /// The serializer writes a byte array as base64 text.
        /// </summary>
        [DataMember(IsRequired = false)]
        public byte[] Message { get; set; }

        /// <summary>
        /// This stays null when the element is absent, so readers must check it before use.
        /// </summary>
        [DataMember(IsRequired = false)]
        public System.Collections.Generic.IDictionary<string, string> KeyValues { get; set; }

        [DataMember(IsRequired = false)]
        public string OriginalMessageTypeName { get; set; }

        /// <summary>
        /// Being nullable, null means no time was recorded, which keeps it distinct from a measured
        /// 0.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int? ProcessingTime { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
