namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models
{
    /// <summary>
    /// Sort order of a message list.
    /// </summary>
    public enum Order
    {
        Ascending,
        Descending
    }
}
