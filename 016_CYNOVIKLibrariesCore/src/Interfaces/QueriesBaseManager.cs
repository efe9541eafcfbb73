/*
 * Generic base that passes filtered, ordered and paged reads and counts of T straight to a
 * supplied DynamicDataAccess, holding no state beyond the base fields.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;

namespace CYNOVIK.Libraries.Core.Interfaces
{
    public abstract class QueriesBaseManager<T> : BaseManager where T : ConfigCreatedChangedItem
    {
        internal DynamicDataAccess<T> dynamicContext;

        public QueriesBaseManager(string databaseConnectionString, string currentUser, DynamicDataAccess<T> dynamicDataAccess)
            : base(databaseConnectionString, currentUser)
        {
            dynamicContext = dynamicDataAccess;
        }

        /// <summary>
        /// Both arguments may be left null; they go unchanged to Select, and this layer adds no
        /// filtering or caching.
        /// </summary>
        public List<T> Get(List<IQueryWhere> queryWhere = null, OrderedPagedResult limitResult = null)
        {
            return dynamicContext.Select(queryWhere, limitResult);
        }

        public int Count(List<IQueryWhere> queryWhere)
        {
            return dynamicContext.Count(queryWhere);
        }
    }
}
