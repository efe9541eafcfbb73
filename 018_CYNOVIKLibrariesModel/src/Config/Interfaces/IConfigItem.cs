/*
 * Root config contract: an item reports its type and an id that may be null.
 */
using CYNOVIK.Libraries.Model.Config.Types;

namespace CYNOVIK.Libraries.Model.Config.Interfaces
{
    public interface IConfigItem
    {
        ConfigItemTypes GetConfigItemType();
        int? GetItemId();
    }
}
