using CYNOVIK.Libraries.Model.Config.Types;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Queries
{
    /// <summary>
    /// An integer column of the item type equal to Value. Several of these on the same property
    /// mean any of the values.
    /// </summary>
    public class IntItemPropertyWhere : IQueryWhere
    {
        public ConfigItemTypes Type { get; set; }
        public string PropertyName { get; set; }
        public int Value { get; set; }
        public List<IQueryWhere> Joins { get; set; }
    }
}
