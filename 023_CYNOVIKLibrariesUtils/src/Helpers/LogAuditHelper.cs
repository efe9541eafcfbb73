using System;
using System.Diagnostics;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Libraries.Utils.Helpers
{
    /// <summary>
    /// Each instance carries one correlation id for its whole life, so every entry it creates and
    /// every string it formats shares that id.
    /// </summary>
    public class LogAuditHelper
    {
        public SequentialGuid CorrelationId { get; set; }

        public string Source { get; set; }
        public string Function { get; set; }
        public string RequestSource { get; set; }

        Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Log Audit Helper Constructor.
        /// </summary>
        public LogAuditHelper(string source, string function, string requestSource)
        {
            this.Source = source;
            this.Function = function;
            this.RequestSource = requestSource;
            this.CorrelationId = SequentialGuid.NewSequentialGuid();
        }

        /// <summary>
        /// Log Audit Helper Constructor for audits with no request source.
        /// </summary>
        public LogAuditHelper(string source, string function)
            : this(source, function, null)
        {
        }

        /// <summary>
        /// StartTimer will Alert Stopwatch Class to Start Record.
        /// </summary>
        public void StartTimer()
        {
            this.stopwatch.Start();
        }

        /// <summary>
        /// StopTimer will Alert Stopwatch Class to Stop Record.
        /// </summary>
        public void StopTimer()
        {
            this.stopwatch.Stop();
        }

        /// <summary>
        /// ResetTimer will Alert Stopwatch Class to Reset Record Counter.
        /// </summary>
        public void ResetTimer()
        {
            this.stopwatch.Reset();
        }

        /// <summary>
        /// Duration is the stopwatch reading at call time. It is zero if the timer never started,
        /// and the time so far if it is still running. Stop does not clear it, so a later Start
        /// adds to it.
        /// </summary>
        public LogAudit CreateLog(string logOperation, LogAuditStatus logAuditStatus, LogAuditLevel logAuditLevel)
        {
            LogAudit logAudit = new LogAudit {
                CorrelationId = (Guid)this.CorrelationId,
                Source = this.Source,
                Function = this.Function,
                RequestSource = this.RequestSource,
                Operation = logOperation,
                LogAuditLevel = logAuditLevel,
                LogAuditStatus = logAuditStatus,
                Duration = this.stopwatch.Elapsed.TotalMilliseconds
            };

            return logAudit;
        }

        /// <summary>
        /// An audit at the Information level.
        /// </summary>
        public LogAudit CreateLog(string logOperation, LogAuditStatus logAuditStatus)
        {
            return CreateLog(logOperation, logAuditStatus, LogAuditLevel.Information);
        }

        /// <summary>
        /// ToString is an overload for string generation for logging/console purpose.
        /// This allows for additional text to be added to the default output.
        /// </summary>
        /// <returns>String</returns>
        public string ToString(string logText)
        {
            // The 0.# format keeps at most one decimal, so 12.34 ms prints as "12.3 ms" and 5.0 ms
            // as "5 ms".
            return String.Format("[{0}] {1}, {2:0.#} ms", this.CorrelationId, logText, this.stopwatch.Elapsed.TotalMilliseconds);
        }
    }
}
