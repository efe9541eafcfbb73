/*
 * One step of a job: its name and number, a separate flag for each outcome kind, and the time it
 * last ran. The flags are independent, so nothing here ensures only one is set.
 */
using System;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class Step
    {
        public string Name { get; set; }
        public int StepNumber { get; set; }
        public bool OutcomeFailed { get; set; }
        public bool OutcomeSucceeded { get; set; }
        public bool OutcomeRetry { get; set; }
        public bool OutcomeCanceled { get; set; }
        public bool OutcomeUnknow { get; set; }
        public DateTime Lastrun { get; set; }
    }
}
