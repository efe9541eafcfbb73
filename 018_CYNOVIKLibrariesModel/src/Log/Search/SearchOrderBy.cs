using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Log.Search
{
    public class SearchOrderBy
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
        /// Sort order
        /// </summary>
        public SearchSort Sort { get; set; }
    }
}
