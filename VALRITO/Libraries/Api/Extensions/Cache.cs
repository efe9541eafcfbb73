using System;
using System.Runtime.Caching;

namespace VALRITO.Libraries.Api.Extensions
{
    /// <summary>
    /// The process-wide cache for API answers. Every instance works on the same store, so an entry
    /// added through one instance is found through a new one until it expires.
    /// </summary>
    public class Cache
    {
        private static readonly ObjectCache store = MemoryCache.Default;

        /// <summary>
        /// The cached value, or null when there is none or it has expired.
        /// </summary>
        public object Get(string key)
        {
            return store.Get(key);
        }

        /// <summary>
        /// Caches the value for the given number of minutes from now, replacing any entry with the
        /// same key. Every priority is the store's default one.
        /// </summary>
        public void Add(string key, object value, CachePriority priority, int minutes)
        {
            store.Set(key, value, new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(minutes)
            });
        }
    }
}
