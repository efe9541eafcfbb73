// Early-bound entity class of the kind the CRM SDK code generator writes for the attributes this agent reads.
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    /// <summary>
    /// Maps CRM's systemuser entity; properties read and write attributes by logical name.
    /// </summary>
    [DataContract, EntityLogicalName("systemuser")]
    public class SystemUser : Entity
    {
        public const string EntityLogicalName = "systemuser";
        public SystemUser() : base(EntityLogicalName) { }
        /// <summary>
        /// Nullable so a user retrieved without its id column reads as null, not an empty Guid.
        /// </summary>
        public Guid? SystemUserId { get { return GetAttributeValue<Guid?>("systemuserid"); } set { this["systemuserid"] = value; } }
        public string DomainName { get { return GetAttributeValue<string>("domainname"); } set { this["domainname"] = value; } }
        public string FullName { get { return GetAttributeValue<string>("fullname"); } set { this["fullname"] = value; } }
        public DateTime? CreatedOn { get { return GetAttributeValue<DateTime?>("createdon"); } set { this["createdon"] = value; } }
        /// <summary>
        /// Null means the attribute was not retrieved, which is not the same as false.
        /// </summary>
        public bool? IsDisabled { get { return GetAttributeValue<bool?>("isdisabled"); } set { this["isdisabled"] = value; } }
        public bool? IsLicensed { get { return GetAttributeValue<bool?>("islicensed"); } set { this["islicensed"] = value; } }
    }
}
