using CYNOVIK.Libraries.Model.Config.Types;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Queries
{
    /// <summary>
    /// Which item type a query selects, and which related item types are read along with it.
    /// Included items can hold their own Included items.
    /// </summary>
    public class ItemSelect
    {
        public ItemSelect() { }

        public ItemSelect(ConfigItemTypes type)
        {
            this.Type = type;
        }

        public ConfigItemTypes Type { get; set; }

        /// <summary>
        /// Null when nothing else is read with the item.
        /// </summary>
        public List<ItemSelect> Included { get; set; }
    }
}
