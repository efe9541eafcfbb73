using System.Collections.Concurrent;

namespace CYNOVIK.Libraries.Utils
{
    /// <summary>
    /// Last ETag handed out or received per URL, kept for the life of the process and shared by
    /// all threads.
    /// </summary>
    public static class ETagStore
    {
        private static readonly ConcurrentDictionary<string, string> ETags = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Null when no tag is stored for the URL.
        /// </summary>
        public static string GetValue(string url)
        {
            string eTag;
            return ETags.TryGetValue(url, out eTag) ? eTag : null;
        }

        public static void AddOrUpdate(string url, string eTag)
        {
            ETags.AddOrUpdate(url, eTag, (key, oldETag) => eTag);
        }
    }
}
