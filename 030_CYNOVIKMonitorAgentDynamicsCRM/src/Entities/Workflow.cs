// Early-bound entity class of the kind the CRM SDK code generator writes for the attributes this agent reads.
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    /// <summary>
    /// Integer values match CRM's statecode for a process; StateCode casts to them, so 1 means
    /// Activated.
    /// </summary>
    public enum WorkflowState { Draft = 0, Activated = 1 }

    /// <summary>
    /// Logical name the SDK uses to turn retrieved workflow records into this type.
    /// </summary>
    [DataContract, EntityLogicalName("workflow")]
    public class Workflow : Entity
    {
        public const string EntityLogicalName = "workflow";
        public Workflow() : base(EntityLogicalName) { }
        public Guid? WorkflowId { get { return GetAttributeValue<Guid?>("workflowid"); } set { this["workflowid"] = value; } }
        public string Name { get { return GetAttributeValue<string>("name"); } set { this["name"] = value; } }
        public string Description { get { return GetAttributeValue<string>("description"); } set { this["description"] = value; } }
        public DateTime? CreatedOn { get { return GetAttributeValue<DateTime?>("createdon"); } set { this["createdon"] = value; } }
        /// <summary>
        /// Category stays a raw OptionSetValue, so callers compare its Value integer themselves.
        /// </summary>
        public OptionSetValue Category { get { return GetAttributeValue<OptionSetValue>("category"); } set { this["category"] = value; } }
        /// <summary>
        /// Reference to another workflow record by id and logical name; null when not retrieved or
        /// empty.
        /// </summary>
        public EntityReference ActiveWorkflowId { get { return GetAttributeValue<EntityReference>("activeworkflowid"); } set { this["activeworkflowid"] = value; } }
        /// <summary>
        /// A missing statecode gives null; an integer outside 0 and 1 still casts, to an unnamed
        /// enum value.
        /// </summary>
        public WorkflowState? StateCode { get { var v = GetAttributeValue<OptionSetValue>("statecode"); return v == null ? (WorkflowState?)null : (WorkflowState)v.Value; } set { this["statecode"] = value == null ? null : new OptionSetValue((int)value); } }
    }
}
