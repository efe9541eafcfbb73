/*
 * Database row for one Dynamics instance: its address, version and license counts, each with a
 * check time, plus the inherited audit columns.
 */
using System;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database
{
    public class DbDynamicsInstance : DbCreatedChangedItem
    {
        public Guid DynamicsInstanceId { get; set; }
        public string Uri { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Nullable, so it stays null until a check time is stored.
        /// </summary>
        public DateTimeOffset? VersionChecked { get; set; }
        public string LicenseTypeId { get; set; }
        public int? LicenseAvailableCount { get; set; }
        public int? LicenseUsingCount { get; set; }
        public DateTimeOffset? LicenseChecked { get; set; }
    }
}
