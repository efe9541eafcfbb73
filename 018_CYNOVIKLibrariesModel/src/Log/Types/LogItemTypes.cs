namespace CYNOVIK.Libraries.Model.Log.Types
{
    /// <summary>
    /// The kinds of log items; each log item returns its own kind from GetLogItemType.
    /// </summary>
    public enum LogItemTypes
    {
        Comment,
        DistributedNotification
    }
}
