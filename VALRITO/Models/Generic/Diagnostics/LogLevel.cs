namespace VALRITO.Models.Generic.Diagnostics
{
    /// <summary>
    /// Severity of a diagnostic log entry, lowest first. The numbers are the ones clients send
    /// when they search the log; All (0) matches every entry.
    /// </summary>
    public enum LogLevel
    {
        All = 0,
        Debug = 1,
        Information = 2,
        Warning = 3,
        Error = 4,
        Fatal = 5
    }
}
