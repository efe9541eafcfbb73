namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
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
