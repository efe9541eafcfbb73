// Early-bound entity class of the kind the CRM SDK code generator writes for the attributes this agent reads.
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    [DataContract, EntityLogicalName("solution")]
    public class Solution : Entity
    {
        public const string EntityLogicalName = "solution";
        public Solution() : base(EntityLogicalName) { }
        public Guid? SolutionId { get { return GetAttributeValue<Guid?>("solutionid"); } set { this["solutionid"] = value; } }
        public string UniqueName { get { return GetAttributeValue<string>("uniquename"); } set { this["uniquename"] = value; } }
    }
}
