/*
 * Count of matching items in one log database, for log searches.
 */
namespace CYNOVIK.Libraries.Model.Log.Search
{
    public class SearchCount
    {
        public long TotalNumberOfItemsAvailable { get; set; }
        public int LogDatabaseId { get; set; }
    }
}
