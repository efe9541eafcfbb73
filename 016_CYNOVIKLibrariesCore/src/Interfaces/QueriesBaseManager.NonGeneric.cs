/*
 * Gives derived managers querying and counting by passing filter conditions and optional paging
 * straight to the DynamicDataAccess supplied at construction.
 */
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Core.Interfaces
{
    public abstract class QueriesBaseManager : BaseManager
    {
        #region Variables
        internal DynamicDataAccess dynamicContext;
        #endregion

        #region Constructor/Destructor
        public QueriesBaseManager(string databaseConnectionString, string currentUser, DynamicDataAccess dynamicDataAccess) : base(databaseConnectionString, currentUser)
        {
            // Stored without a null check, so a null argument surfaces only when Get or Count is
            // later called.
            this.dynamicContext = dynamicDataAccess;
        }
        #endregion

        #region Public
        /// <summary>
        /// Both arguments default to null and are forwarded unchanged to Select.
        /// </summary>
        public List<T> Get<T>(List<IQueryWhere> queryWhere = null, OrderedPagedResult limitResult = null)
        {
            return this.dynamicContext.Select<T>(queryWhere, limitResult);
        }
        /// <summary>
        /// Unlike Get, takes no paging argument; the filter list is forwarded as is.
        /// </summary>
        public int Count(List<IQueryWhere> queryWhere)
        {
            return this.dynamicContext.Count(queryWhere);
        }
        #endregion
    }
}
