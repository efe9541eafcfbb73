namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// Outcome or stage of the audited operation, stored as its number. Callers use several
    /// spellings for the same status; each spelling is a second name for the same value.
    /// </summary>
    public enum LogAuditStatus
    {
        Undetermined = 0,

        Started = 1,
        Start = Started,
        BatchStarted = Started,

        InProgress = 2,
        BatchInProgress = InProgress,

        Completed = 3,
        Success = Completed,
        BatchSuccess = Completed,

        Warning = 4,
        Success_with_comments = Warning,

        Failure = 5,
        Failed = Failure,
        Error = Failure,
        Faulted = Failure,
        BatchFailed = Failure,

        StatusChanged = 6,

        Information = 7,
        Informational = Information,
        InformationEvent = Information,
        Info = Information
    }
}
