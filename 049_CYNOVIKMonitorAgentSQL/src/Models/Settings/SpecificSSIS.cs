/*
 * Settings for one SSIS package identified by folder, project and package name, with its own spans
 * and durations.
 */
using System;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SpecificSSIS
    {
        public string PackageName { get; set; }
        public string ProjectName { get; set; }
        public string FolderName { get; set; }
        public string Description { get; set; }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public int DurationWarning { get; set; }
        public int DurationError { get; set; }

        /// <summary>
        /// Checks only the warning and error span strings, in that order, and returns the first
        /// failure. The durations and names are not checked, so an empty package name passes. SSIS
        /// has no IsValid that calls this.
        /// </summary>
        public ValidationResponse IsValid()
        {
            TimeSpan timeSpan;

            if (!TimeSpan.TryParse(this.WarningTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Warning Time Span in Specific SSIS Packages" };
            }

            if (!TimeSpan.TryParse(this.ErrorTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Error Time span Specific SSIS Packages" };
            }

            return new ValidationResponse { Successful = true, Information = string.Empty };

        }
    }
}
