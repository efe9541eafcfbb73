namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Models
{
    /// <summary>
    /// Severity of an alarm history entry.
    /// </summary>
    public enum AlarmHistoryStatusCode
    {
        INFORMATION = 0,
        WARNING = 1,
        ERROR = 2
    }
}
