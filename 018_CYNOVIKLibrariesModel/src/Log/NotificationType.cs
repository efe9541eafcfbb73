namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// What raised a distributed notification.
    /// </summary>
    public enum NotificationType
    {
        Alarm = 1
    }
}
