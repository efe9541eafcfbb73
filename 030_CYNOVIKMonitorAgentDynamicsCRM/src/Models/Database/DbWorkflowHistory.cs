/*
 * Database row for one asynchronous operation run, copied field by field from a WorkflowHistory.
 * It does not inherit the audit base, and IsCleared is the only property with a public setter, so
 * code outside this assembly can mark a run cleared but cannot change anything else.
 */
using System;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database
{
    public class DbWorkflowHistory
    {
        public DbWorkflowHistory() { }

        public DbWorkflowHistory(WorkflowHistory h)
        {
            // The asynchronous operation id becomes this row's key, and WorkflowId is stored as
            // WorkflowActivationId.
            WorkflowHistoryId = h.AsyncOperationId;
            WorkflowActivationId = h.WorkflowId;
            ProcessingStepId_Internal = h.ProcessingStepId;
            // DateTime values convert implicitly to DateTimeOffset based on their Kind, and
            // nullable dates that are null stay null.
            CreatedOn = h.CreatedOn;
            ModifiedOn = h.ModifiedOn;
            StartedOn = h.StartedOn;
            CompletedOn = h.CompletedOn;
            FriendlyMessage = h.FriendlyMessage;
            Message = h.Message;
            OperationState = h.OperationState;
            Status = h.Status;
            RegardingObjectId = h.RegardingObjectId;
            RegardingEntityType = h.RegardingEntityType;
            RegardingObjectName = h.RegardingObjectName;
        }

        public Guid WorkflowHistoryId { get; internal set; }
        public Guid? WorkflowActivationId { get; internal set; }
        public Guid? ProcessingStepId_Internal { get; internal set; }
        public DateTimeOffset CreatedOn { get; internal set; }
        public DateTimeOffset? ModifiedOn { get; internal set; }
        public DateTimeOffset? StartedOn { get; internal set; }
        public DateTimeOffset? CompletedOn { get; internal set; }
        public string FriendlyMessage { get; internal set; }
        public string Message { get; internal set; }
        public WorkflowOperationState? OperationState { get; internal set; }
        public WorkflowStatus Status { get; internal set; }
        public Guid RegardingObjectId { get; internal set; }
        public string RegardingEntityType { get; internal set; }
        public string RegardingObjectName { get; internal set; }
        /// <summary>
        /// The constructor does not set it, so new rows start with false.
        /// </summary>
        public bool IsCleared { get; set; }
    }
}
