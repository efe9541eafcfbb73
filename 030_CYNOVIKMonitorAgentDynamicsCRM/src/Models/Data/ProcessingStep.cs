using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models.Data
{
    /// <summary>
    /// A plug-in processing step read from CRM, with the solution it belongs to.
    /// </summary>
    public class ProcessingStep
    {
        public Guid ProcessingStepId { get; set; }
        public Guid SolutionId { get; set; }
        public string SolutionName { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; }
        public string Version { get; set; }
        public bool IsAsynchronous { get; set; }
    }
}
