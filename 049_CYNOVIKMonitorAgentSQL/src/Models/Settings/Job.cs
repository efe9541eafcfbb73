/*
 * Holds one connection's job monitoring settings with per-job overrides, and validates them.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class Job
    {
        /// <summary>
        /// A new instance starts with an empty override list and the custom statement switch turned
        /// off.
        /// </summary>
        public Job()
        {
            SpecificJobs = new List<SpecificJob>();
            UseCustomSqlStatementForConnection = false;
        }
        public bool Enabled { get; set; }
        public int ApplicationId { get; set; }

        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }

        /// <summary>
        /// Plain ints with no unit fixed here; SSIS.Default sets its own duration fields to -1.
        /// </summary>
        public int DurationWarning { get; set; }

        public int DurationError { get; set; }
        public bool UseCustomSqlStatementForConnection { get; set; }
        public List<SpecificJob> SpecificJobs { get; set; }

        /// <summary>
        /// Follows the same order as Backup.IsValid: warning span, error span, then each override,
        /// stopping at the first failure. A null list and null overrides pass. The duration ints
        /// are not checked, so any value is accepted, including negatives.
        /// </summary>
        public ValidationResponse IsValid()
        {
            TimeSpan timeSpan;

            if (!TimeSpan.TryParse(this.WarningTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Warning Time Span in Jobs" };
            }

            if (!TimeSpan.TryParse(this.ErrorTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Error Time span Jobs" };
            }

            if (this.SpecificJobs != null)
            {
                foreach (var specificJob in this.SpecificJobs)
                {
                    if (specificJob != null)
                    {
                        var response = specificJob.IsValid();
                        if (!response.Successful)
                        {
                            return response;
                        }
                    }
                }
            }

            return new ValidationResponse { Successful = true, Information = string.Empty };
        }
    }
}
