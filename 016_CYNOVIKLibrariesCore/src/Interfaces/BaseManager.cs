/*
 * Abstract base that stores the connection string and current user and builds the cache that
 * derived managers read and invalidate.
 */
using VALRITO.Libraries.Common.Cache;
using LazyCache;

namespace CYNOVIK.Libraries.Core.Interfaces
{
    public abstract class BaseManager : IBaseManager
    {
        internal readonly string _databaseConnectionString;
        internal readonly string _currentUser;
        internal readonly IAppCache _cache;

        public BaseManager(string databaseConnectionString, string currentUser)
        {
            this._databaseConnectionString = databaseConnectionString;
            this._currentUser = currentUser;
            // The cache store comes from CacheManager, looked up by the connection string, and is
            // wrapped in a new LazyCache CachingService.
            this._cache = new CachingService(CacheManager.Instance.GetCache(databaseConnectionString));
        }
    }
}
