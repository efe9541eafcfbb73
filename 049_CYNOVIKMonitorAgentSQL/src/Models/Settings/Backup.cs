/*
 * Holds one connection's backup monitoring settings, with default time limits and a list of
 * per-database overrides, and validates them.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class Backup
    {
        public Backup()
        {
            this.SpecificBackups = new List<SpecificBackup>();
        }

        public bool Enabled { get; set; }
        public int ApplicationId { get; set; }

        public string WarningTimeSpan { get; set; }

        public string ErrorTimeSpan { get; set; }
        public string Description { get; set; }

        public List<SpecificBackup> SpecificBackups { get; set; }

        /// <summary>
        /// Checks the warning span, then the error span, then each override in list order, and
        /// returns the first failure found. A null list or null entries are skipped rather than
        /// rejected. TimeSpan.TryParse fails on null or on text such as "abc", while "1.00:00:00"
        /// and "02:00" pass. The parsed value is discarded, so nothing compares the warning span
        /// with the error span.
        /// </summary>
        public ValidationResponse IsValid()
        {
            TimeSpan timeSpan;

            if (!TimeSpan.TryParse(this.WarningTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Warning Time Span in Backups" };
            }

            if (!TimeSpan.TryParse(this.ErrorTimeSpan, out timeSpan))
            {
                return new ValidationResponse { Successful = false, Information = "Invalid Error Time Span Backups" };
            }

            if (this.SpecificBackups != null)
            {
                foreach (var specificBackup in this.SpecificBackups)
                {
                    if (specificBackup != null)
                    {
                        var response = specificBackup.IsValid();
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
