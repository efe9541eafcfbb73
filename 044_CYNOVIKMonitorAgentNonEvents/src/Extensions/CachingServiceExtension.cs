/*
 * Removes every cache entry whose key starts with a prefix by reading the keys from the underlying
 * provider.
 */
using LazyCache;
using System.Linq;

namespace CYNOVIK.MonitorAgent.NonEvents.Extensions
{
    public static class CachingServiceExtension
    {
        public static void Invalidate(this IAppCache cache, string filterStart)
        {
            // The cast fails for any other provider type. ToList copies the keys first, so
            // removals don't alter the sequence being read.
            var contains = ((VALRITO.Libraries.Common.Cache.CacheProvider)cache.CacheProvider).Select(kvp => kvp.Key).Where( k => k.StartsWith(filterStart)).ToList();

            foreach (var s in contains)
            {
                cache.Remove(s);
            }

        }
        
    }
}
