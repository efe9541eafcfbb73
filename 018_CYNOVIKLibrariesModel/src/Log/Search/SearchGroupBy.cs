using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.Search
{
    public class SearchGroupBy
    {
        /// <summary>
        /// Property ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Property type represented as a string
        /// </summary>
        public FilterType Type { get; set; }
        /// <summary>
        /// Property value data type
        /// </summary>
        public KnownSearchFieldDataTypes DataType { get; set; }
    }
}
