/*
 * Holds SSIS monitoring settings with per-package overrides, plus a source of default values.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SSIS
    {
        public bool Enabled { get; set; }
        public string WarningTimeSpan { get; set; }
        public string ErrorTimeSpan { get; set; }
        public int DurationWarning { get; set; }
        public int DurationError { get; set; }

        public List<SpecificSSIS> SpecificSSIS { get; set; }

        /// <summary>
        /// Each read builds a new instance, so a caller can change it without affecting later
        /// reads. The defaults are disabled, with spans of one day ten minutes and two days ten
        /// minutes stored by TimeSpan.ToString as "1.00:10:00" and "2.00:10:00". Both durations are
        /// -1 and the override list is empty.
        /// </summary>
        public static SSIS Default {
            get {
                return new SSIS
                {
                    Enabled = false,
                    WarningTimeSpan = new TimeSpan(days: 1, hours: 0, minutes: 10, seconds: 0).ToString(),
                    ErrorTimeSpan = new TimeSpan(days: 2, hours: 0, minutes: 10, seconds: 0).ToString(),
                    DurationWarning = -1,
                    DurationError = -1,
                    SpecificSSIS = new List<SpecificSSIS>()
                };
            }
        }
    }
}
