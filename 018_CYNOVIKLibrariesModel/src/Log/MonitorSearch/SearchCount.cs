/*
 * Count of matching items found in one log database.
 */
namespace CYNOVIK.Libraries.Model.Log.MonitorSearch
{
    public class SearchCount
    {
        public long TotalNumberOfItemsAvailable { get; set; }
        public int LogDatabaseId { get; set; }
    }
}
