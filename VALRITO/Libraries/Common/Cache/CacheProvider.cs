/*
 * Every key written through Set or a GetOrCreate method is also added to a concurrent key set, and
 * all cache work goes to the wrapped MemoryCacheProvider. Enumeration walks that key set and pairs
 * each key with the entry the cache holds when it is read. Remove clears both places, while Get
 * and TryGetValue only read and never record a key.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;

namespace VALRITO.Libraries.Common.Cache
{
    /// <summary>
    /// A LazyCache provider over an in-memory cache that also keeps the keys it was given, so the
    /// entries can be listed (key and stored entry) and removed by key prefix. Keys of expired
    /// entries stay listed with a null entry until removed.
    /// </summary>
    public class CacheProvider : ICacheProvider, IEnumerable<KeyValuePair<string, object>>
    {
        private readonly MemoryCacheProvider provider = new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()));
        /// <summary>
        /// Used as a set: the bool values are never read.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> keys = new ConcurrentDictionary<string, bool>();

        public void Set(string key, object item, MemoryCacheEntryOptions policy)
        {
            // The key is recorded before the write, so a stored entry is never missing from the
            // list; a repeated key only sets true again.
            keys[key] = true;
            provider.Set(key, item, policy);
        }

        public object Get(string key)
        {
            return provider.Get(key);
        }

        public object GetOrCreate<T>(string key, Func<ICacheEntry, T> func)
        {
            keys[key] = true;
            return provider.GetOrCreate(key, func);
        }

        public object GetOrCreate<T>(string key, MemoryCacheEntryOptions policy, Func<ICacheEntry, T> func)
        {
            keys[key] = true;
            return provider.GetOrCreate(key, policy, func);
        }

        public void Remove(string key)
        {
            bool removed;
            // An unknown key makes TryRemove return false, which is ignored; the cache removal
            // still runs.
            keys.TryRemove(key, out removed);
            provider.Remove(key);
        }

        public Task<T> GetOrCreateAsync<T>(string key, Func<ICacheEntry, Task<T>> func)
        {
            keys[key] = true;
            return provider.GetOrCreateAsync(key, func);
        }

        public bool TryGetValue<T>(object key, out T value)
        {
            return provider.TryGetValue(key, out value);
        }

        public void Dispose()
        {
            provider.Dispose();
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Keys returns a snapshot, and each entry is looked up lazily as the enumerator
            // advances.
            return keys.Keys.Select(key => new KeyValuePair<string, object>(key, provider.Get(key))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
