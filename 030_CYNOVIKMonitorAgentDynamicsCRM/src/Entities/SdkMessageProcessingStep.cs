// Early-bound entity class of the kind the CRM SDK code generator writes for the attributes this agent reads.
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    /// <summary>
    /// Integer values match CRM's statecode for a step; StateCode casts to them.
    /// </summary>
    public enum SdkMessageProcessingStepState { Enabled = 0, Disabled = 1 }

    /// <summary>
    /// Matches the integers of the mode option, which Mode exposes only as a raw OptionSetValue, so
    /// compare Mode.Value with a cast value, e.g. 1 for Asynchronous.
    /// </summary>
    public enum SdkMessageProcessingStepMode { Synchronous = 0, Asynchronous = 1 }

    /// <summary>
    /// Logical name the SDK uses to turn retrieved sdkmessageprocessingstep records into this type.
    /// </summary>
    [DataContract, EntityLogicalName("sdkmessageprocessingstep")]
    public class SdkMessageProcessingStep : Entity
    {
        public const string EntityLogicalName = "sdkmessageprocessingstep";
        public SdkMessageProcessingStep() : base(EntityLogicalName) { }
        /// <summary>
        /// Nullable because an attribute left out of the query's columns reads as null rather than
        /// an empty Guid.
        /// </summary>
        public Guid? SdkMessageProcessingStepId { get { return GetAttributeValue<Guid?>("sdkmessageprocessingstepid"); } set { this["sdkmessageprocessingstepid"] = value; } }
        public string Name { get { return GetAttributeValue<string>("name"); } set { this["name"] = value; } }
        public string Description { get { return GetAttributeValue<string>("description"); } set { this["description"] = value; } }
        public DateTime? CreatedOn { get { return GetAttributeValue<DateTime?>("createdon"); } set { this["createdon"] = value; } }
        public string IntroducedVersion { get { return GetAttributeValue<string>("introducedversion"); } set { this["introducedversion"] = value; } }
        public OptionSetValue Mode { get { return GetAttributeValue<OptionSetValue>("mode"); } set { this["mode"] = value; } }
        /// <summary>
        /// A missing statecode gives null and 1 gives Disabled; setting null stores null instead of
        /// an option.
        /// </summary>
        public SdkMessageProcessingStepState? StateCode { get { var v = GetAttributeValue<OptionSetValue>("statecode"); return v == null ? (SdkMessageProcessingStepState?)null : (SdkMessageProcessingStepState)v.Value; } set { this["statecode"] = value == null ? null : new OptionSetValue((int)value); } }
    }
}
