using VALRITO.Libraries.Service.Models;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>
    /// Agent settings extended with filters, visibility flags and alert thresholds.
    /// </summary>
    public class ExtendedServiceSettings : ServiceSettings
    {
        /// <summary>
        /// Filter lists start empty so filtering code can enumerate them without null checks.
        /// </summary>
        public ExtendedServiceSettings()
        {
            ApplicationFilters = new List<BizTalkFilter>();
            ResourceFilters = new List<BizTalkFilter>();
        }

        /// <summary>
        /// Gets a value indicating whether [use monitor agent database].
        /// </summary>
        /// <value>
        /// <c>true</c> if [use monitor agent database]; otherwise, <c>false</c>.
        /// </value>
        public bool UseMonitorAgentDatabase { get; internal set; }

        /// <summary>
        /// Gets the monitor agent connection string.
        /// </summary>
        /// <value>
        /// The monitor agent connection string.
        /// </value>
        public string MonitorAgentConnectionString { get; internal set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance use detailed description.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance use detailed description; otherwise, <c>false</c>.
        /// </value>
        public bool UseDetailedDescription { get; set; }

        /// <summary>
        /// Gets or sets the application filters.
        /// </summary>
        /// <value>
        /// The application filters.
        /// </value>
        public List<BizTalkFilter> ApplicationFilters { get; set; }

        /// <summary>
        /// Gets or sets the resource filters.
        /// </summary>
        /// <value>
        /// The resource filters.
        /// </value>
        public List<BizTalkFilter> ResourceFilters { get; set; }

        /// <summary>
        /// Gets or sets the host look up v4.
        /// </summary>
        /// <value>
        /// The host look up v4.
        /// </value>
        public bool HostLookupIPv4 { get; set; }

        /// <summary>
        /// Gets or sets the suspended instances by service.
        /// </summary>
        /// <value>
        /// The suspended instances by service.
        /// </value>
        public bool SuspendedInstancesByService { get; set; }

        /// <summary>
        /// Gets or sets the suspended messages body visibility.
        /// </summary>
        /// <value>
        /// The suspended messages body visibility.
        /// </value>
        public bool SuspendedMessagesBodyVisibility { get; set; }

        /// <summary>
        /// Gets or sets the suspended messages context visibility.
        /// </summary>
        /// <value>
        /// The suspended messages context visibility.
        /// </value>
        public bool SuspendedMessagesContextVisibility { get; set; }

        /// <summary>
        /// Gets or sets the pipeline warn for missing tracking.
        /// </summary>
        /// <value>
        /// The pipeline warn for missing tracking.
        /// </value>
        public bool PipelineWarnForMissingTracking { get; set; }

        /// <summary>
        /// Gets or sets the pipeline warn for full missing tracking.
        /// </summary>
        /// <value>
        /// The pipeline warn for full missing tracking.
        /// </value>
        public bool PipelineWarnForFullMissingTracking { get; internal set; }

        /// <summary>
        /// Gets or sets the suspended instances threshold.
        /// </summary>
        /// <value>
        /// The suspended instances threshold.
        /// </value>
        public SuspendedInstancesThreshold SuspendedInstancesThreshold { get; set; }

        /// <summary>
        /// Gets or sets the active instances threshold.
        /// </summary>
        /// <value>
        /// The active instances threshold.
        /// </value>
        public ActiveInstancesThreshold ActiveInstancesThreshold { get; set; }

        /// <summary>
        /// Gets or sets the health check configuration.
        /// </summary>
        /// <value>
        /// The health check configuration.
        /// </value>
        public HealthCheckConfiguration HealthCheckConfiguration { get; set; }
    }
}
