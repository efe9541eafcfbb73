// Early-bound entity class of the kind the CRM SDK code generator writes for the attributes this agent reads.
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    /// <summary>
    /// The values are CRM's statecode integers, which StateCode casts to and from.
    /// </summary>
    public enum AsyncOperationState { Ready = 0, Suspended = 1, Locked = 2, Completed = 3 }

    /// <summary>
    /// The logical name ties this class to CRM's asyncoperation entity when the SDK converts query
    /// results into early-bound types.
    /// </summary>
    [DataContract, EntityLogicalName("asyncoperation")]
    public class AsyncOperation : Entity
    {
        public const string EntityLogicalName = "asyncoperation";
        public AsyncOperation() : base(EntityLogicalName) { }
        /// <summary>
        /// Each property reads its attribute by logical name; an attribute not in the retrieved
        /// columns reads as null, and setting a property writes the attribute.
        /// </summary>
        public DateTime? StartedOn { get { return GetAttributeValue<DateTime?>("startedon"); } set { this["startedon"] = value; } }
        public DateTime? CreatedOn { get { return GetAttributeValue<DateTime?>("createdon"); } set { this["createdon"] = value; } }
        public DateTime? ModifiedOn { get { return GetAttributeValue<DateTime?>("modifiedon"); } set { this["modifiedon"] = value; } }
        public DateTime? CompletedOn { get { return GetAttributeValue<DateTime?>("completedon"); } set { this["completedon"] = value; } }
        /// <summary>
        /// References carry the related record's id and logical name, not the record itself.
        /// </summary>
        public EntityReference WorkflowActivationId { get { return GetAttributeValue<EntityReference>("workflowactivationid"); } set { this["workflowactivationid"] = value; } }
        public EntityReference OwningExtensionId { get { return GetAttributeValue<EntityReference>("owningextensionid"); } set { this["owningextensionid"] = value; } }
        public EntityReference RegardingObjectId { get { return GetAttributeValue<EntityReference>("regardingobjectid"); } set { this["regardingobjectid"] = value; } }
        public string FriendlyMessage { get { return GetAttributeValue<string>("friendlymessage"); } set { this["friendlymessage"] = value; } }
        public string Message { get { return GetAttributeValue<string>("message"); } set { this["message"] = value; } }
        public OptionSetValue StatusCode { get { return GetAttributeValue<OptionSetValue>("statuscode"); } set { this["statuscode"] = value; } }
        /// <summary>
        /// Converts the option's integer to the enum, e.g. 3 gives Completed; a missing attribute
        /// gives null, and setting null stores null instead of an option.
        /// </summary>
        public AsyncOperationState? StateCode { get { var v = GetAttributeValue<OptionSetValue>("statecode"); return v == null ? (AsyncOperationState?)null : (AsyncOperationState)v.Value; } set { this["statecode"] = value == null ? null : new OptionSetValue((int)value); } }
    }
}
