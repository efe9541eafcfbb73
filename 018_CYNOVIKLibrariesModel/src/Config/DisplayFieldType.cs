namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Values 5–9 are unused. FilterType shares 1, 3, 4 and 10 with the same meanings.
    /// </summary>
    public enum DisplayFieldType
    {
        EventDetail = 1,

        Repository = 2,

        SearchField = 3,

        EventComment = 4,

        ResourceDetail = 10,

        /// <summary>
        /// Short spellings used by the display field callers.
        /// </summary>
        Event = EventDetail,
        Search = SearchField,
        Comment = EventComment,
        SourceCode = Repository,
        Resources = ResourceDetail,

        ResourceDynamicValue = 11
    }
}
