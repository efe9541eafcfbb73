namespace CYNOVIK.Libraries.Azure.Utils.Constants
{
    /// <summary>
    /// Sort direction of a listing, such as a web job's run history.
    /// </summary>
    public enum Order
    {
        ASC,
        DESC,
    }
}
