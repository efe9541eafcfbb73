namespace CYNOVIK.Libraries.Model.Config
{
    public enum SearchSort
    {
        /// <summary>
        /// Same values as FlowSearchSort; ASC is 0, so an unset sort means ascending.
        /// </summary>
        ASC = 0,
        DESC = 1
    }
}
