/*
 * Database row for a system user whose LastLogon is derived from its audit entries rather than
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database
{
    public class DbSystemUser : DbCreatedChangedItem, IUsername
    {
        public DbSystemUser() { }

        public Guid SystemUserId { get; set; }
        public string Username { get; set; }
        public string FullName { get; set; }
        public DateTimeOffset CreatedOn { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Returns the first entry's CreatedOn in list order, or null when Audits is null or empty,
        /// so it gives the latest logon only if Audits is sorted newest first.
        /// </summary>
        public DateTimeOffset? LastLogon { get { return Audits != null && Audits.Count > 0 ? (DateTimeOffset?)Audits.First().CreatedOn : null; } }
        public List<DbSystemUserAudit> Audits { get; set; }
    }
}
