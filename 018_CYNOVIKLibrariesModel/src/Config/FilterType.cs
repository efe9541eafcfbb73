namespace CYNOVIK.Libraries.Model.Config
{
    public enum FilterType
    {
        EventDetail = 1,

        SearchField = 3,

        EventComment = 4,

        ResourceDetail = 10
    }
}
