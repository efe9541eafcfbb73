namespace CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings
{
    /// <summary>
    /// Which log files of the folder an event check reads (CheckLogFileHelper.GetLogFiles): by
    /// their modified or created time after the clear time, within IncludeFileTimeSpan of now (or
    /// of the clear time), all of them, or only the newest one.
    /// </summary>
    public enum IncludeFileByTime
    {
        Modified,
        Created,
        ModifiedTimeSpan,
        CreatedTimeSpan,
        CreatedClearTimeSpan,
        EvaluateAll,
        LastCreated,
        LastModified
    }
}
