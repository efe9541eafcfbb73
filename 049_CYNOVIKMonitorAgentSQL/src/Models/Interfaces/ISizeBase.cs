/*
 * Declares settable per-application size limits in megabytes, with separate error and warning
 * levels for data and the transaction log.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.Interfaces
{
    public interface ISizeBase
    {
        int ApplicationId { get; set; }
        int ErrorSizeMB { get; set; }
        int TransactionLogErrorSizeMB { get; set; }
        int TransactionLogWarningSizeMB { get; set; }
        int WarningSizeMB { get; set; }
    }
}
