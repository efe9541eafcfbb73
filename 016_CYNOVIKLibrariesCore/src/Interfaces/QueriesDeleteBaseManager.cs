/*
 * Extends the query base with Delete and Restore on items that can be soft-deleted, both taking a
 * correlation id. A subclass in the same assembly can register a callback through
 * SetInvalidateCache. That callback runs after each successful delete or restore, so cache
 * clearing stays with the subclass.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Queries.Interfaces;

namespace CYNOVIK.Libraries.Core.Interfaces
{
    public abstract class QueriesDeleteBaseManager<T> : QueriesBaseManager<T> where T : ConfigActiveDeletedItem
    {
        /// <summary>
        /// Hides the base field of the same name; both constructors store the same object, typed
        /// here so Delete and Restore are available.
        /// </summary>
        internal DynamicDataAccessDelete<T> dynamicContext;

        public delegate void InvalidateCacheCallback();
        InvalidateCacheCallback _invalidateCache;

        public QueriesDeleteBaseManager(string databaseConnectionString, string currentUser, DynamicDataAccessDelete<T> dynamicDataAccess) : base(databaseConnectionString, currentUser, dynamicDataAccess)
        {
            dynamicContext = dynamicDataAccess;
        }

        internal void SetInvalidateCache(InvalidateCacheCallback invalidateCache)
        {
            _invalidateCache = invalidateCache;
        }

        public int Delete(List<IQueryWhere> queryWhere, Guid correlationId)
        {
            var r = dynamicContext.Delete(queryWhere, correlationId);
            // Runs only if a callback was set and only after the data call returns without
            // throwing; the data layer's int is returned unchanged.
            if (_invalidateCache != null)
                _invalidateCache();
            return r;
        }

        public int Restore(List<IQueryWhere> queryWhere, Guid correlationId)
        {
            var r = dynamicContext.Restore(queryWhere, correlationId);
            if (_invalidateCache != null)
                _invalidateCache();
            return r;
        }
    }
}
