/*
 * Extends DbProcessingStep, aliased here as SystemJob, with three settable evaluation fields: the
 * earliest waiting creation time, a failure flag and the error completion time.
 */
using System;
using SystemJob = CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.DbProcessingStep;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Extentions
{
    public class DbProcessingStepEvaluated : SystemJob
    {
        public DateTimeOffset? MinWaitingCreatedOn { get; set; }
        public bool HasFailed { get; set; }
        public DateTimeOffset? ErrorCompletedOn { get; set; }
    }
}
