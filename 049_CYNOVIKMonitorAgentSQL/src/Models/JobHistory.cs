/*
 * Holds one row of job run history for one step of a job. Each row records the outcome, message
 * and severity, the run date and duration, the operators notified and the number of retries.
 * ExecutionStatus is a string that sits beside the numeric RunStatus, and this class does not
 * derive either one from the other.
 */
using System;

namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class JobHistory
    {
        public int StepId { get; set; }
        public string StepName { get; set; }
        public string JobName { get; set; }
        public string ExecutionStatus { get; set; }
        public int SQLMessageId { get; set; }
        public string Message { get; set; }

        public Guid JobId { get; set; }

        public int SQLSeverity { get; set; }
        public int RunStatus { get; set; }
        public DateTime RunDate { get; set; }
        public TimeSpan RunDuration { get; set; }
        public string OperatorEmailed { get; set; }
        public string OperatorNetSent { get; set; }
        public string OperatorPaged { get; set; }
        public int RetriesAttempted { get; set; }
        public string Server { get; set; }
        public int InstanceId { get; set; }
    }
}
