namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// Severity of a distributed notification, with the names of the alarm history it is copied from.
    /// </summary>
    public enum NotificationStatusCode
    {
        INFORMATION = 0,

        WARNING = 1,

        ERROR = 2
    }
}
