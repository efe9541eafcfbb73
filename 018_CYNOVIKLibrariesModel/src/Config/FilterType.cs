namespace CYNOVIK.Libraries.Model.Config
{
    public enum FilterType
    {
        EventDetail = 1,

        SearchField = 3,

        EventComment = 4,

        /// <summary>
        /// In the monitor search an event's data is its resource detail, and a search field
        /// filter is on the search field's values.
        /// </summary>
        EventData = ResourceDetail,
        SearchFieldValue = SearchField,

        ResourceDetail = 10
    }
}
