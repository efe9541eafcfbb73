/*
 * Adds an active flag to a config item that already has deletion and audit fields.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IConfigActiveDeletedItem : IConfigDeletedItem
    {
        bool IsActive { get; set; }
    }
}
