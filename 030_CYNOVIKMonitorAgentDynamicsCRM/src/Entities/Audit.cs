// Early-bound entity class of the kind the CRM SDK code generator writes for the attributes this agent reads.
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    /// <summary>
    /// Maps CRM's audit entity; each property reads its attribute by logical name and returns null
    /// when the attribute was not retrieved.
    /// </summary>
    [DataContract, EntityLogicalName("audit")]
    public class Audit : Entity
    {
        public const string EntityLogicalName = "audit";
        public Audit() : base(EntityLogicalName) { }
        /// <summary>
        /// References hold the related record's id and logical name, not that record's data.
        /// </summary>
        public EntityReference ObjectId { get { return GetAttributeValue<EntityReference>("objectid"); } set { this["objectid"] = value; } }
        public DateTime? CreatedOn { get { return GetAttributeValue<DateTime?>("createdon"); } set { this["createdon"] = value; } }
        /// <summary>
        /// Action and Operation stay raw OptionSetValues, so callers compare their Value integers
        /// themselves.
        /// </summary>
        public OptionSetValue Action { get { return GetAttributeValue<OptionSetValue>("action"); } set { this["action"] = value; } }
        public OptionSetValue Operation { get { return GetAttributeValue<OptionSetValue>("operation"); } set { this["operation"] = value; } }
        public EntityReference UserId { get { return GetAttributeValue<EntityReference>("userid"); } set { this["userid"] = value; } }
    }
}
