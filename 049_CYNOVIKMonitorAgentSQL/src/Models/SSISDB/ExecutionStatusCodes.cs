namespace CYNOVIK.MonitorAgent.SQL.Models.SSISDB
{
    /// <summary>
    /// Enum values for all the SSISDB execution status codes  
    /// </summary>
    public enum ExecutionStatusCodes
    {
        created = 1,
        /// <summary>
        /// SSISHistory has no case for running; it shows through the default branch.
        /// </summary>
        running = 2,
        canceled = 3,
        failed = 4,
        pending = 5,
        endedUnexpectedly = 6,
        succeeded = 7,
        stopping = 8,
        completed = 9,
    }
}
