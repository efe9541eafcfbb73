using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces
{
    /// <summary>
    /// Time limits that evaluate workflow and processing-step runs (global options or a specific).
    /// </summary>
    public interface IWorkflowTime
    {
        TimeSpan WarningTimeSpan { get; set; }
        TimeSpan ErrorTimeSpan { get; set; }
        bool TimeEvaluateReadyWaitingForResources { get; set; }
        bool TimeEvaluateSuspendedWaiting { get; set; }
    }
}
