/*
 * Database row for a workflow, either built empty or copied from a Data.Workflow, with the
 * inherited audit columns, run history and a deleted flag.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database
{
    public class DbWorkflow : DbCreatedChangedItem
    {
        public DbWorkflow() { }

        /// <summary>
        /// Maps item.Id to WorkflowId and casts Category to int for storage; History and IsDeleted
        /// keep their defaults (null and false) until they are set.
        /// </summary>
        public DbWorkflow(Data.Workflow item)
        {
            WorkflowId = item.Id;
            Name = item.Name;
            Description = item.Description;
            State = item.State;
            Category = (int)item.Category;
            CreatedOn = item.Created;

            ActiveWorkflowId = item.ActiveWorkflowId;
        }

        public Guid WorkflowId { get; set; }
        public string Name { get; set; }
        public int State { get; set; }
        public int Category { get; set; }
        public DateTimeOffset CreatedOn { get; internal set; }
        public string Description { get; internal set; }

        public Guid? ActiveWorkflowId { get; set; }
        public List<DbWorkflowHistory> History { get; internal set; }
        public bool IsDeleted { get; internal set; }
    }
}
