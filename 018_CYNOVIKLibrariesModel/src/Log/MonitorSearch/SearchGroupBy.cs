using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.MonitorSearch
{
    public class SearchGroupBy
    {
        /// <summary>
        /// Resource ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Resource type represented as a string
        /// </summary>
        public FilterType Type { get; set; }
        /// <summary>
        /// Resource value data type
        /// </summary>
        public KnownSearchFieldDataTypes DataType { get; set; }
    }
}
