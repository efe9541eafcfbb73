/*
 * Removes cache entries by key prefix, either for one prefix or for any prefix in a list. The
 * managers use this to clear their entries after writes.
 */
using System.Collections.Generic;
using System.Linq;
using LazyCache;

namespace CYNOVIK.Libraries.Core.Extensions
{
	public static class CachingServiceExtension
	{
		public static void Invalidate(this IAppCache cache, string filterStart)
		{
			// Throws InvalidCastException if the provider cannot be enumerated as key/value pairs.
			// ToList copies the keys first, so removing entries does not change the sequence being
			// walked.
			foreach (var itemKey in ((IEnumerable<KeyValuePair<string, object>>)cache.CacheProvider).Select(kvp => kvp.Key).Where(k => k.StartsWith(filterStart)).ToList())
			{
				cache.Remove(itemKey);
			}
		}

		public static void Invalidate(this IAppCache cache, List<string> startFilters)
		{
			foreach (var itemKey in ((IEnumerable<KeyValuePair<string, object>>)cache.CacheProvider).Select(kvp => kvp.Key).Where(k =>  startFilters.Any(f => k.StartsWith(f))).ToList())
			{
				cache.Remove(itemKey);
			}
		}
	}
}
