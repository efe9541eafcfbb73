namespace CYNOVIK.Libraries.DAL.Helpers
{
    using System.Collections.Generic;

    using CYNOVIK.Libraries.Model.Queries;
    using CYNOVIK.Libraries.Model.Queries.Interfaces;

    /// <summary>
    /// The query builder extention.
    /// </summary>
    internal static class QueryBuilderExtentions
    {
        /// <summary>
        /// The include deleted from.
        /// </summary>
        /// <param name="where">
        /// The where.
        /// </param>
        /// <param name="shortName">
        /// The short name.
        /// </param>
        /// <param name="query">
        /// The query.
        /// </param>
        internal static void IncludeDeleted(this List<string> @where, string shortName, IQueryWhere query)
        {
            // The cast throws InvalidCastException if the query is not an IncludeDeletedWhere, so
            // callers must pass that type.
            if (!((IncludeDeletedWhere)query).Value)
            {
                // The filter is added only when deleted rows are to be left out, so a true Value
                // returns soft-deleted rows too.
                @where.Add(shortName + ".[IsDeleted] = 0");
            }
        }
    }
}
