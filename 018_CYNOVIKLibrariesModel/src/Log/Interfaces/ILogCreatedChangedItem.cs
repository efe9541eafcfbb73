/*
 * Contract for log items that record who created and last changed them, and when, as
 * time-zone-aware offsets.
 */
using CYNOVIK.Libraries.Model.Log.Types;

namespace CYNOVIK.Libraries.Model.Log.Interfaces
{
    public interface ILogCreatedChangedItem
    {
        string CreatedBy { get; set; }
        System.DateTimeOffset Created { get; set; }
        string ChangedBy { get; set; }
        System.DateTimeOffset Changed { get; set; }

    }
}
