using System;
using System.Collections.Concurrent;

namespace VALRITO.Libraries.Common.Cache
{
    /// <summary>
    /// One process-wide cache per name (the callers use a connection string), so every manager
    /// built with the same name reads and clears the same entries.
    /// </summary>
    public sealed class CacheManager
    {
        private static readonly Lazy<CacheManager> instance = new Lazy<CacheManager>(() => new CacheManager());

        private readonly ConcurrentDictionary<string, CacheProvider> caches = new ConcurrentDictionary<string, CacheProvider>();

        private CacheManager()
        {
        }

        public static CacheManager Instance
        {
            get { return instance.Value; }
        }

        /// <summary>
        /// The cache for the name, created on first use. A null name is treated as empty.
        /// </summary>
        public CacheProvider GetCache(string name)
        {
            return caches.GetOrAdd(name ?? string.Empty, key => new CacheProvider());
        }
    }
}
