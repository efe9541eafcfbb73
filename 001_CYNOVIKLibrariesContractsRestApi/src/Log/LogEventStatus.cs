namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Named values for a LogEvent's LogStatus: 0 is a successful event, 1 a failed one.
    /// </summary>
    public enum LogEventStatus
    {
        Success = 0,
        Error = 1
    }
}
