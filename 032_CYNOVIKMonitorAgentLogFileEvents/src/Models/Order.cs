namespace CYNOVIK.MonitorAgent.LogFileEvents.Models
{
    /// <summary>
    /// Sort direction of the event details and log file lists.
    /// </summary>
    public enum Order
    {
        ASC,
        DESC,
    }
}
