/*
 * Applies the same extension to DbWorkflow, adding the earliest waiting creation time, a failure
 * flag and the error completion time, with no logic.
 */
using System;
using SystemJob = CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.DbWorkflow;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Extentions
{
    public class DbWorkflowEvaluated : SystemJob
    {
        public DateTimeOffset? MinWaitingCreatedOn { get; set; }
        public bool HasFailed { get; set; }
        public DateTimeOffset? ErrorCompletedOn { get; set; }
    }
}
