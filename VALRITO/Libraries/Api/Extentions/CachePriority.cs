#region using
#endregion
namespace VALRITO.Libraries.Api.Extentions
{

    /// <summary>
    /// This class define the business rules around the cache manager for thsi DLL
    /// Priority is how important it is to Have in Memory what is Required
    /// </summary>
    public enum CachePriority
    {
        // Indicates that an item can be released when removed from the cache.
        Default,
        // Kept like NotRemovable.
        High,
        // Indicates that an item that does not remove from the cache.
        NotRemovable
    }
}
