/*
 * Carries one CRM workflow definition as plain settable properties; Category takes the
 * WorkflowCategory values and ActiveWorkflowId may be null.
 */
using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    /// <summary>
    /// A workflow definition read from CRM.
    /// </summary>
    public class Workflow
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int State { get; set; }
        public WorkflowCategory Category { get; set; }
        public DateTime Created { get; set; }
        public string Description { get; set; }
        public Guid? ActiveWorkflowId { get; set; }
    }
}
