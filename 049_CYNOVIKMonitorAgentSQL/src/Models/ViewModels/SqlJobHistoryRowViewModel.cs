/*
 * Wraps one job-history record for display. It formats the run date as text, turns the duration
 * into seconds, and maps the numeric run status to a label and an icon class name. Each derived
 * value is recomputed from the wrapped JobHistory on every read, so JobHistory must be set first.
 */
using System;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlJobHistoryRowViewModel
    {
        private JobHistory _jobHistory;
        public SqlJobHistoryRowViewModel()
        {
            
        }

        public SqlJobHistoryRowViewModel(JobHistory history)
        {
            JobHistory = history;
        }

        public JobHistory JobHistory
        {
            get { return _jobHistory; }
            set { _jobHistory = value; }
        }

        public string CustomRunDate
        {
            // HH gives a 24-hour clock, so 2 PM prints as 14, and the year-first layout sorts as
            // text in time order.
            get { return JobHistory.RunDate.ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        public double CustomDuration
        {
            // TotalSeconds keeps the fraction, so a duration of 1 minute 30.5 seconds yields 90.5.
            get { return JobHistory.RunDuration.TotalSeconds; }
        }

        public RunStatus CustomRunStatus
        {
            get
            {
                // Codes 0 to 3 map to fixed pairs, and any other value, negative ones included,
                // falls to In Progress.
                switch (JobHistory.RunStatus)
                {
                    case 0:
                        return new RunStatus("Failed", "fa-close"); // Fail
                    case 1:
                        return new RunStatus("Succeeded", "fa-check"); // Success
                    case 2:
                        return new RunStatus("Retry", "fa-refresh"); // Retry
                    case 3:
                        return new RunStatus("Cancelled", "fa-ban"); // Cancel
                    default:
                        return new RunStatus("In Progress", "fa-hourglass-half"); // Hourglass
                }
            }
        }
    }
}
