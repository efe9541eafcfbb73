/*
 * Database row for one audit entry of a system user, holding action and operation codes and log
 * text.
 */
using System;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database
{
    public class DbSystemUserAudit : DbCreatedChangedItem
    {
        public DbSystemUserAudit() { }

        /// <summary>
        /// Stores the owning user's key next to the SystemUser navigation reference.
        /// </summary>
        public Guid SystemUserId_Internal { get; set; }

        public Guid SystemUsersAuditId { get; set; }
        public DateTimeOffset CreatedOn { get; set; }
        public int Action { get; set; }
        public int Operation { get; set; }
        public string LogText { get; set; }

        public DbSystemUser SystemUser { get; set; }
    }
}
