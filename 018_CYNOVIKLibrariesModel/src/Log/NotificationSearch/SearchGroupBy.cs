using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.NotificationSearch
{
    public class SearchGroupBy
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
        /// Framework or standard property value data type
        /// </summary>
        public KnownSearchFieldDataTypes DataType { get; set; }
    }
}
