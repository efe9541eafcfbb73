using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base.Interfaces
{
    /// <summary>
    /// A stored row with who created and last changed it, and when.
    /// </summary>
    public interface IDbCreatedChangedItem
    {
        string CreatedBy { get; set; }
        DateTimeOffset Created { get; set; }
        string ChangedBy { get; set; }
        DateTimeOffset Changed { get; set; }
    }
}
