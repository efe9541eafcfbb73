/*
 * Holds the switches and limits for the workflows and processing steps of one instance; through
 * IWorkflowTime the time limits can be read the same way from these options or from a
 * SpecificTime, which derives from this class.
 */
using System;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings
{
    /// <summary>
    /// How workflows and processing steps of one CRM instance are collected and evaluated.
    /// </summary>
    public class WorkflowOptions : IWorkflowTime
    {
        public bool Enabled { get; set; }
        public bool IncludeDraft { get; set; }
        public bool TimeEvaluateReadyWaitingForResources { get; set; }
        public bool TimeEvaluateSuspendedWaiting { get; set; }
        public bool ErrorFailedWorkflow { get; set; }
        public bool ErrorFailedProcessingStep { get; set; }
        public TimeSpan WarningTimeSpan { get; set; }
        public TimeSpan ErrorTimeSpan { get; set; }
        /// <summary>
        /// The first collection of runs starts this far back: with the default 14 days,
        /// RequestCoordinatorWorkerItem reads runs from 14 days before now when none is stored yet.
        /// </summary>
        public TimeSpan HistoryTimeSpan { get; set; }
        public int HistorySize { get; set; }

        /// <summary>
        /// The defaults the configuration schema describes.
        /// </summary>
        public static WorkflowOptions GetDefaults()
        {
            // Defaults warn at 8 hours and raise an error at 16; failed workflows count as errors,
            // failed processing steps do not.
            return new WorkflowOptions
            {
                Enabled = true,
                IncludeDraft = true,
                TimeEvaluateReadyWaitingForResources = true,
                TimeEvaluateSuspendedWaiting = true,
                ErrorFailedWorkflow = true,
                ErrorFailedProcessingStep = false,
                WarningTimeSpan = TimeSpan.FromHours(8),
                ErrorTimeSpan = TimeSpan.FromHours(16),
                HistoryTimeSpan = TimeSpan.FromDays(14),
                HistorySize = 100
            };
        }
    }
}
