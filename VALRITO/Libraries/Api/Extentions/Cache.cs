/*
 * Wraps the process-wide MemoryCache.Default, so every Cache instance reads and writes the same
 * entries. Add stores an item with an absolute lifetime and writes a trace line when the entry is
 * removed.
 */
using System.Runtime.Caching;
using System.Diagnostics;

namespace VALRITO.Libraries.Api.Extentions
{
	public class Cache
	{
		private static ObjectCache cache = MemoryCache.Default;
		private CacheItemPolicy policy;
		private CacheEntryRemovedCallback callback;

		public void Add(string cacheKeyName, object cacheItem, CachePriority cachePriority, 
								double absoluteExpiration)
		{
			callback = this.OnCacheEntryRemoved_Callback;
			
			policy = new CacheItemPolicy();

			// Any priority other than Default maps to NotRemovable.
			policy.Priority = cachePriority == CachePriority.Default ? CacheItemPriority.Default : CacheItemPriority.NotRemovable;
			// The expiry is measured in seconds from now, so 15 keeps the item for fifteen
			// seconds.
			policy.AbsoluteExpiration = System.DateTimeOffset.Now.AddSeconds(absoluteExpiration);
			policy.RemovedCallback = callback;

			// Set replaces any entry that already exists under the key.
			cache.Set(cacheKeyName, cacheItem, policy);
		}

		public object Get(string key)
		{
			return cache[key];
		}

		public void Remove(string key)
		{
			if (cache.Contains(key))
				cache.Remove(key);
		}

		void OnCacheEntryRemoved_Callback(CacheEntryRemovedArguments arguments)
		{
			Trace.WriteLine("Reason: " + arguments.RemovedReason.ToString() +
						 " | Key-Name: " + arguments.CacheItem.Key + 
						 " | Value-Object: " + arguments.CacheItem.Value.ToString());
		}
	}
}
