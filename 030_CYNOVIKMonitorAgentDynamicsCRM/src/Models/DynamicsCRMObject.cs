/*
 * Joins the configured settings of one CRM instance with the state gathered at run time;
 * Newtonsoft.Json skips every property marked JsonIgnore, so only the settings above them go to or
 * come from JSON.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// One watched CRM instance: its settings (saved in the settings file) and the state the
    /// request coordinator keeps for it (not saved).
    /// </summary>
    public class DynamicsCRMObject
    {
        public string Name { get; set; }
        public string OrganizationUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public LicenseUsage LicenseUsage { get; set; }
        public WorkflowOptions WorkflowOptions { get; set; }
        public List<SpecificTime> WorkflowSpecifics { get; set; }
        public List<SpecificTime> ProcessingStepSpecifics { get; set; }
        public InactiveUserOptions InactiveUserOptions { get; set; }
        public List<SpecificUser> InactiveUserSpecifics { get; set; }

        [JsonIgnore]
        public int ApplicationId { get; set; }

        /// <summary>
        /// A new Application is built from ApplicationId and Name on each read, so changes made to
        /// the returned object are lost.
        /// </summary>
        [JsonIgnore]
        public Application Application { get { return new Application { ApplicationId = ApplicationId, Name = Name }; } }

        [JsonIgnore]
        public DbDynamicsInstance DynamicsInstance { get; set; }

        [JsonIgnore]
        public string Version { get; set; }

        [JsonIgnore]
        public bool IsUpdated { get; set; }

        /// <summary>
        /// RequestCoordinatorWorkerItem sets this to the exception message when the connection or
        /// version step fails, and back to null when that step succeeds.
        /// </summary>
        [JsonIgnore]
        public string Error { get; set; }

        /// <summary>
        /// Each collection step has its own slot, so one failing step leaves the others as they
        /// were; success sets the slot back to null.
        /// </summary>
        [JsonIgnore]
        public WorkItemException LicenseInformationError { get; set; }

        [JsonIgnore]
        public WorkItemException AuditLogUserLoginsError { get; set; }

        [JsonIgnore]
        public WorkItemException WorkflowsError { get; set; }

        [JsonIgnore]
        public WorkItemException ProcessingStepsError { get; set; }
    }
}
