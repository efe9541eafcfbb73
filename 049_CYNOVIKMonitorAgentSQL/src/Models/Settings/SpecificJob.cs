/*
 * Settings for one named job: its own spans and durations, the expected state and two
 * descriptions.
 */
using System;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SpecificJob
    {
        public int ApplicationId { get; set; }

        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }

        public int DurationWarning { get; set; }

        public int DurationError { get; set; }

        public string JobName { get; set; }

        public string SQLDescription { get; set; }

        public string Description { get; set; }

        public bool ExpectedState { get; set; }

        /// <summary>
        /// Validates only the two span strings, warning first; a value such as "abc" fails and
        /// "1.01:00:00" passes. Job.IsValid passes this result up unchanged.
        /// </summary>
        public ValidationResponse IsValid()
        {
            TimeSpan timeSpan;

            if (!TimeSpan.TryParse(this.WarningTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Warning Time Span in Specific Jobs" };
            }

            if (!TimeSpan.TryParse(this.ErrorTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Error Time span Specific Jobs" };
            }

            return new ValidationResponse { Successful = true, Information = string.Empty };
        }
    }
}
