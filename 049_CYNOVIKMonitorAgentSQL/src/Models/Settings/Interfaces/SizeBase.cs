/*
 * Holds size limits shared by the size check settings, as longs in megabytes for data and
 * transaction log, plus an application id.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces
{
    public abstract class SizeBase : ISizeBase
    {
        public int ApplicationId { get; set; }

        public long WarningSizeMB { get; set; }

        public long ErrorSizeMB { get; set; }
        public long TransactionLogWarningSizeMB { get; set; }
        public long TransactionLogErrorSizeMB { get; set; }
    }
}
