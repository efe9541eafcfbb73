/*
 * Base for size-check settings: an application id plus warning and error thresholds in megabytes,
 * one pair for the data and one for the transaction log. All values are plain ints that are stored
 * as given.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models.Interfaces
{
    public abstract class SizeBase : ISizeBase
    {
        private int _applicationId;
        private int _warningSizeMb;
        private int _errorSizeMb;
        private int _transactionLogWarningSizeMb;
        private int _transactionLogErrorSizeMb;

        public int ApplicationId
        {
            get { return _applicationId; }
            set { _applicationId = value; }
        }

        /// <summary>
        /// Nothing here keeps warning below error, and zero or negative values are accepted.
        /// </summary>
        public int WarningSizeMB
        {
            get { return _warningSizeMb; }
            set { _warningSizeMb = value; }
        }

        public int ErrorSizeMB
        {
            get { return _errorSizeMb; }
            set { _errorSizeMb = value; }
        }

        /// <summary>
        /// The transaction-log pair is separate from the data-size pair, so each pair can use its
        /// own limits.
        /// </summary>
        public int TransactionLogWarningSizeMB
        {
            get { return _transactionLogWarningSizeMb; }
            set { _transactionLogWarningSizeMb = value; }
        }

        public int TransactionLogErrorSizeMB
        {
            get { return _transactionLogErrorSizeMb; }
            set { _transactionLogErrorSizeMb = value; }
        }
    }
}
