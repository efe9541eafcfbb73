/*
 * Adds a deleted flag on top of the created and changed audit fields.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IConfigDeletedItem : IConfigCreatedChangedItem
    {
        bool IsDeleted { get; set; }
    }
}
