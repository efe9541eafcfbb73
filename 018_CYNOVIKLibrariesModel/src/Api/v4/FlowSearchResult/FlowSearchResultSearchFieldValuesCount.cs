/*
 * Pairs a search field id with its total number of values in a result.
 */
namespace CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult
{
    public class FlowSearchResultSearchFieldValuesCount
    {
        public int SearchFieldId { get; set; }
        public int TotalNumberOfValues { get; set; }
    }
}
