using CYNOVIK.MonitorAgent.DynamicsCRM.Models;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.WorkerItems
{
    /// <summary>
    /// The state the cleanup work item keeps.
    /// </summary>
    public partial class DatabaseCleanupWorkItem
    {
        private SourceManager _sourceManager;
        private ExtendedServiceSettings _settings;
    }
}
