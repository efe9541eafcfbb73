/*
 * Has the same name, description and website as a standard item, but rests on the audit fields
 * only, with no active or deleted flag.
 */
using CYNOVIK.Libraries.Model.Config.Types;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IStandardNoneIsDeletedItem : IConfigCreatedChangedItem
    {
        string Name { get; set; }
        string Description { get; set; }
        string WebSite { get; set; }
    }
}
