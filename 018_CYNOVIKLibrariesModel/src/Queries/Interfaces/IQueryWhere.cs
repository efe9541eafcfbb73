/*
 * A query condition tied to a config item type, with nested conditions held as joins.
 */
using CYNOVIK.Libraries.Model.Config.Types;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Queries.Interfaces
{
    public interface IQueryWhere
    {
        ConfigItemTypes Type { get; set; }

        List<IQueryWhere> Joins { get; set; }
    }
}
