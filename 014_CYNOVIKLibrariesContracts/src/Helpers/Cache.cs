using System;
using System.Runtime.Caching;

namespace CYNOVIK.Libraries.Contracts.Helpers
{
    /// <summary>
    /// Process-wide cache of the service APIs. Every instance works on the same store, so an entry
    /// added through one new Cache() is found through the next until it expires.
    /// </summary>
    public class Cache
    {
        private static readonly MemoryCache Store = MemoryCache.Default;

        public object Get(string key)
        {
            return Store.Get(key);
        }

        /// <summary>
        /// Adds or replaces the entry; it expires cacheTime seconds from now.
        /// </summary>
        public void Add(string key, object value, CachePriority priority, double cacheTime)
        {
            Store.Set(key, value, new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(cacheTime),
                Priority = CacheItemPriority.Default
            });
        }

        public void Remove(string key)
        {
            Store.Remove(key);
        }
    }
}
