using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config.RepositoryParameters
{
    /// <summary>
    /// Defines the Repository Automatching preferences, a sorted list where every repository type is associated with its order.
    /// </summary>
    public class RepositoryTypesOrder
    {
        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public SortedList<int, RepositoryTypes> Order { get; set; }
    }

    /// <summary>
    /// Defines if the order should create or update repository items based.
    /// </summary>
    public class AutomappingOperation
    {
        /// <summary>
        /// Allows new repository items to be made during automapping.
        /// </summary>
        public bool Create { get; set; }
        /// <summary>
        /// Allows existing repository items to be overwritten during automapping.
        /// </summary>
        public bool Update { get; set; }

    }
}
