namespace CYNOVIK.Libraries.Contracts.Helpers
{
    /// <summary>
    /// How readily the memory cache may drop an entry before it expires.
    /// </summary>
    public enum CachePriority
    {
        Default
    }
}
