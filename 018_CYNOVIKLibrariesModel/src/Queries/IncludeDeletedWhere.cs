/*
 * A query condition that says whether deleted items of one config item type are included.
 */
using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Queries
{
    public class IncludeDeletedWhere : IQueryWhere
    {
        public IncludeDeletedWhere() { }

        public IncludeDeletedWhere(ConfigItemTypes type, bool? includeDeleted)
        {
            this.Type = type;
            // A null includeDeleted maps to false, so Value is true only when true is passed.
            this.Value = includeDeleted.HasValue && includeDeleted.Value;
        }

        public bool Value { get; set; }
        public ConfigItemTypes Type { get; set; }
        public List<IQueryWhere> Joins { get; set; }
    }
}
