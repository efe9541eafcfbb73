namespace CYNOVIK.Libraries.Model.Config.Extensions
{
    using CYNOVIK.Libraries.Model.Config.Interfaces;
    using global::System.Collections.Generic;
    using global::System.Linq;

    /// <summary>
    /// Static class defining extensions for config items (All clases implementing the generic interface IConfigItem.
    /// </summary>
    public static class ConfigItemExtension
    {
        /// <summary>
        /// Gets the unique item ids in the list given
        /// </summary>
        /// <param name="items">The items.</param>
        /// <returns></returns>
        public static List<int> GetUniqueItemIds(this IEnumerable<IConfigItem> items)
        {
            // Items without an id are skipped. Duplicates are removed and first-seen order is
            // kept, so ids 3, null, 3, 5 give [3, 5]. GetItemId is called twice per item, and a
            // type it cannot map throws.
            return items.Where(i => i.GetItemId().HasValue).Select(i => i.GetItemId().Value).Distinct().ToList();
        }
    }
}
