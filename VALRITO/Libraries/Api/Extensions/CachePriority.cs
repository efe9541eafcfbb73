namespace VALRITO.Libraries.Api.Extensions
{
    /// <summary>
    /// How the cache keeps an entry.
    /// </summary>
    public enum CachePriority
    {
        Default,

        // The same value under the spelling some callers use.
        DEFAULT = Default
    }
}
