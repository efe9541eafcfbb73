/*
 * Abstract base that gives database models who-and-when audit columns for creation and last
 * change, with no logic of its own.
 */
using System;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base.Interfaces;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base
{
    public abstract class DbCreatedChangedItem : IDbCreatedChangedItem
    {
        public string CreatedBy { get; set; }
        public DateTimeOffset Created { get; set; }
        public string ChangedBy { get; set; }
        public DateTimeOffset Changed { get; set; }
    }
}
