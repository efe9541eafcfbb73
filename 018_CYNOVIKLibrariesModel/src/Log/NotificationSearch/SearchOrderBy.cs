using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.NotificationSearch
{
    public class SearchOrderBy
    {
        /// <summary>
        /// Alarm ID or MonitorView ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Alarm type (alarm or monitorView) represented as a string
        /// </summary>
        public FilterType Type { get; set; }
        /// <summary>
        /// Sort order (ascending or descending)
        /// </summary>
        public SearchSort Sort { get; set; }
    }
}
