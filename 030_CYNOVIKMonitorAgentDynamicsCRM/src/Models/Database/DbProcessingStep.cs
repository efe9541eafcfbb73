/*
 * Database row for a processing step, either built empty or copied from a Data.ProcessingStep,
 * with the inherited audit columns and an optional list of its run history.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Base;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database
{
    public class DbProcessingStep : DbCreatedChangedItem
    {
        public DbProcessingStep() { }

        /// <summary>
        /// Copies identity, flags, creation time and solution details from the source item;
        /// IsDeleted stays false and History stays null until they are assigned separately.
        /// </summary>
        public DbProcessingStep(Data.ProcessingStep item)
        {
            ProcessingStepId = item.ProcessingStepId;
            Name = item.Name;
            Description = item.Description;
            Enabled = item.Enabled;
            IsAsynchronous = item.IsAsynchronous;
            CreatedOn = item.Created;

            SolutionId = item.SolutionId;
            SolutionName = item.SolutionName;
            Version = item.Version;
        }

        public Guid ProcessingStepId { get; set; }
        public string Name { get; set; }
        public string Description { get; internal set; }
        public DateTimeOffset CreatedOn { get; internal set; }
        public bool Enabled { get; internal set; }
        public bool IsAsynchronous { get; internal set; }

        public Guid SolutionId { get; set; }
        public string SolutionName { get; set; }
        public string Version { get; internal set; }

        /// <summary>
        /// The setter is internal, so only this assembly can mark a step deleted.
        /// </summary>
        public bool IsDeleted { get; internal set; }
        public List<DbWorkflowHistory> History { get; internal set; }
    }
}
