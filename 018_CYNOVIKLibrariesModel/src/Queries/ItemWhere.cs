using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Queries
{
    /// <summary>
    /// Filters on one item: its id, and its name and description as text searches. On another
    /// item type than the selected one it filters on the reference to that item.
    /// </summary>
    public class ItemWhere : IQueryWhere
    {
        public ConfigItemTypes Type { get; set; }
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<IQueryWhere> Joins { get; set; }
    }
}
