/*
 * A flat settings model that groups environment, database, display, resource, pipeline, alert,
 * filter and health-check options. Its member names match those of ExtendedServiceSettings.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class SettingsModel
    {
        /// <summary>
        /// Only the two filter lists are created here. The thresholds and HealthCheckConfiguration
        /// stay null until set.
        /// </summary>
        public SettingsModel()
        {
            ApplicationFilters = new List<BizTalkFilter>();
            ResourceFilters = new List<BizTalkFilter>();
        }

        /* Summary */
        public string Environment { get; set; }
        public bool Debug { get; set; }
        public string Version { get; set; }

        /* Base */
        public string ConnectionString { get; set; }
        /// <summary>
        /// These, and PipelineWarnForFullMissingTracking, have public setters here, while
        /// ExtendedServiceSettings lets only its own assembly set them.
        /// </summary>
        public bool UseMonitorAgentDatabase { get; set; }
        public string MonitorAgentConnectionString { get; set; }

        /* Details */
        public bool UseDetailedDescription { get; set; }

        /* Resources */
        public bool HostLookupIPv4 { get; set; }
        public bool SuspendedInstancesByService { get; set; }
        public bool SuspendedMessagesBodyVisibility { get; set; }
        public bool SuspendedMessagesContextVisibility { get; set; }

        /* Pipelines */
        public bool PipelineWarnForMissingTracking { get; set; }
        public bool PipelineWarnForFullMissingTracking { get; set; }

        /* Alerts */
        public SuspendedInstancesThreshold SuspendedInstancesThreshold { get; set; }

        /* Alerts */
        public ActiveInstancesThreshold ActiveInstancesThreshold { get; set; }

        /* Applications & Resources filter */
        public List<BizTalkFilter> ApplicationFilters { get; set; }
        public List<BizTalkFilter> ResourceFilters { get; set; }
        public HealthCheckConfiguration HealthCheckConfiguration { get; set; }
    }
}
