using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.MonitorSearch
{
    public class SearchOrderBy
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
        /// Sort order
        /// </summary>
        public SearchSort Sort { get; set; }
    }
}
