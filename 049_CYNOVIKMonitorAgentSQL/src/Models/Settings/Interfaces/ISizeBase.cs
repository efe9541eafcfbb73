/*
 * Per-application megabyte thresholds: warning and error limits for overall size and, separately,
 * for the transaction log.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces {
    public interface ISizeBase {
        int ApplicationId { get; set; }

        long ErrorSizeMB { get; set; }
        long TransactionLogErrorSizeMB { get; set; }
        long TransactionLogWarningSizeMB { get; set; }
        long WarningSizeMB { get; set; }
    }
}
