/*
 * Carries the record of one asynchronous operation run: its timestamps, state and status, the
 * regarding record, and its messages. DbWorkflowHistory copies each of these properties into its
 * own fields, so a property added here is not stored until that constructor maps it.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using CYNOVIK.MonitorAgent.DynamicsCRM.Managers;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    public class WorkflowHistory
    {
        /// <summary>
        /// The setter is internal, so only this assembly can assign the identifier.
        /// </summary>
        public Guid AsyncOperationId { get; internal set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? CompletedOn { get; set; }
        public WorkflowOperationState? OperationState { get; set; }
        public WorkflowStatus Status { get; set; }
        public string RegardingEntityType { get; set; }
        public DateTime? StartedOn { get; set; }
        public string RegardingObjectName { get; set; }
        public Guid RegardingObjectId { get; set; }
        public string Message { get; set; }
        public string FriendlyMessage { get; internal set; }
        public Guid? WorkflowId { get; internal set; }
        public Guid? ProcessingStepId { get; internal set; }
        public DateTime? ModifiedOn { get; internal set; }

    }
}
