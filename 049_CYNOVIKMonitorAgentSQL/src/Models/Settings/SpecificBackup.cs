/*
 * Per-database backup settings with their own warning and error spans.
 */
using System;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SpecificBackup
    {
        public int ApplicationId { get; set; }
        public string DatabaseName { get; set; }

        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Fails on the first span that TimeSpan.TryParse cannot read, checking warning before
        /// error; a null or empty string fails. Backup.IsValid returns this result as it is.
        /// </summary>
        public ValidationResponse IsValid()
        {
            TimeSpan timeSpan;

            if (!TimeSpan.TryParse(this.WarningTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Warning Time Span in Specific Backups" };
            }

            if (!TimeSpan.TryParse(this.ErrorTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Error Time span Specific Backups" };
            }

            return new ValidationResponse { Successful = true, Information = string.Empty };
        }
    }
}
