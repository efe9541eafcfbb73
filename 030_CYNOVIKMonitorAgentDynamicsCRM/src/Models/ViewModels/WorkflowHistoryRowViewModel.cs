/*
 * Holds one history grid row mostly as display-ready strings: state, status, times and the
 * regarding object are text, while Index, Id, StatusCode and IsCleared stay typed values.
 */
using System;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.ViewModels
{
    /// <summary>
    /// One run of a workflow or processing step in the history grid.
    /// </summary>
    public class WorkflowHistoryRowViewModel
    {
        public int Index { get; set; }
        public Guid Id { get; set; }
        public string OperationState { get; set; }
        public string Status { get; set; }
        public string CreatedOn { get; set; }
        public string CompletedOn { get; set; }
        public ResourceStatusCode StatusCode { get; set; }
        public bool IsCleared { get; set; }
        public string TimeUsed { get; set; }
        public string LogText { get; set; }
        public string ErrorMessage { get; set; }
        public string RegardingObjectName { get; set; }
        public string RegardingObjectId { get; set; }
        public string RegardingEntityType { get; set; }
    }
}
