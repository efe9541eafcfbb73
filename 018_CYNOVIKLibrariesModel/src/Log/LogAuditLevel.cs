namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// Severity of a log audit, stored as its number. Callers use several spellings for the same
    /// level; each spelling is a second name for the same value.
    /// </summary>
    public enum LogAuditLevel
    {
        Information = 1,
        Informational = Information,
        Informative = Information,
        Info = Information,
        information = Information,

        Warning = 2,
        WARNING = Warning,
        warning = Warning,

        Error = 3,
        error = Error,
        FAIL = Error,
        Major = Error,

        Critical = 4,
        Fatal = Critical,
        fatal = Critical
    }
}
