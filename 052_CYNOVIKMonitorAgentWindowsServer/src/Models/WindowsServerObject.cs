/*
 * Describes one monitored Windows server. The first region holds settings that Json.NET persists,
 * such as address, limits and options for services, scheduled tasks, event logs and ping. The
 * second region holds runtime state marked JsonIgnore that the worker item rewrites on every poll:
 * latest readings, per-item history queues and metrics. As an INameAddress it can be matched by
 * INameAdress_Comparer, which compares Name and Address case-insensitively. The constructor
 * creates every history queue and metrics container, so the worker can enqueue into them without
 * null checks.
 */
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Models.Generic.Windows.Services;
using Newtonsoft.Json;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using VALRITO.Models.Generic.Queues;

namespace CYNOVIK.MonitorAgent.WindowsServer.Models
{
    public class WindowsServerObject : INameAddress
    {
        /// <summary>
        /// Servers start enabled with a two-second polling interval, which UpdateWindowsServer in
        /// the worker converts to milliseconds. History queues are created with a size of 300. The
        /// keyed dictionaries start empty, and the worker adds one queue per disk, core, network or
        /// ping address the first time it sees that name.
        /// </summary>
        public WindowsServerObject()
        {
            Enabled = true;
            PollingInterval = 2;
            MemoryUsageLastHistory = new FixedSizedQueue<IStatistic>(300);
            CpuUsageOverallLastHistory = new FixedSizedQueue<IStatistic>(300);
            CpuUsageCorsHistory = new Dictionary<string, FixedSizedQueue<IStatistic>>();
            DisksUsageLastHistory = new Dictionary<string, FixedSizedQueue<IStatistic>>();
            NetworksUsageLastHistory = new Dictionary<string, FixedSizedQueue<IStatistic>>();
            PingResponseTimesHistory = new Dictionary<string, FixedSizedQueue<IStatistic>>();
            MemoryMetrics = new ValueMetrics();
            CpuOverallMetrics = new ValueMetrics();
            CpuCoresMetrics = new Dictionary<string, ValueMetrics>();
            DisksMetrics = new Dictionary<string, ValueMetrics>();
            NetworksMetrics = new Dictionary<string, ValueMetrics>();
            PingResponseTimesMetrics = new Dictionary<string, ValueMetrics>();
        }

        #region Setting Properties to persist

        /// <summary>
        /// A disabled server makes the worker's Run return at once, without polling or touching the
        /// resource status.
        /// </summary>
        public bool Enabled { get; set; }
        // Name
        public string Name { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }

        //Low Disk Free Space Alarm Limit
        public FreeLimit FreeDisk { get; set; }
        public List<SpecificFreeLimit> FreeDiskSpecifics { get; set; }
        public FreeLimit FreeMemory { get; set; }
        public CpuUsageLimit CpuUsageLimitOverall { get; set; }
        public CpuUsageLimit CpuUsageLimitCores { get; set; }
        public NetworkUsageLimit NetworkUsageLimit { get; set; }
        public WindowsServicesOptions WindowsServicesOptions { get; set; }
        public WindowsScheduledTaskOptions WindowsScheduledTaskOptions { get; set; }
        public List<WindowsScheduledTaskFilter> WindowsScheduledTaskFilters { get; set; }
        public List<WindowsScheduledTaskSpecific> WindowsScheduledTaskSpecifics { get; set; }
        public List<EventLogOptions> EventLogOptions { get; set; }
        public List<PingOptions> PingOptions { get; set; }
       
        #endregion

        #region Ignored
        /// <summary>
        /// Set true by the worker while a poll or a forced refresh is in progress and cleared when
        /// Run ends.
        /// </summary>
        [JsonIgnore]
        public bool IsUpdating { get; set; }
        /// <summary>
        /// Polling interval in seconds, not persisted, so a deserialized object gets the
        /// constructor default of 2 until it is set.
        /// </summary>
        [JsonIgnore]
        public int PollingInterval { get; set; }
        [JsonIgnore]
        public List<WindowsServiceDetails> WindowsServices { get; set; }
        [JsonIgnore]
        public List<WindowsScheduledTask> WindowsScheduledTasks { get; set; }
        [JsonIgnore]
        public MemoryUsage MemoryUsage { get; set; }
        [JsonIgnore]
        public FixedSizedQueue<IStatistic> MemoryUsageLastHistory { get; set; }
        [JsonIgnore]
        public ValueMetrics MemoryMetrics { get; set; }
        [JsonIgnore]
        public CpuUsage CpuUsageOverall { get; set; }
        [JsonIgnore]
        public FixedSizedQueue<IStatistic> CpuUsageOverallLastHistory { get; set; }
        [JsonIgnore]
        public ValueMetrics CpuOverallMetrics { get; set; }
        /// <summary>
        /// One entry per core from the latest sample; the overall figure is stored separately in
        /// CpuUsageOverall.
        /// </summary>
        [JsonIgnore]
        public List<CpuUsage> CpuUsageCores { get; set; }
        [JsonIgnore]
        public Dictionary<string, ValueMetrics> CpuCoresMetrics { get; set; }
        /// <summary>
        /// Keyed by "CPU " plus the core name, for example "CPU 0" for a core named "0".
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, FixedSizedQueue<IStatistic>> CpuUsageCorsHistory { get; set; }
        [JsonIgnore]
        public List<DiskUsage> DisksUsage { get; set; }
        [JsonIgnore]
        public Dictionary<string, ValueMetrics> DisksMetrics { get; set; }
        /// <summary>
        /// Keyed by disk name; the worker adds to these queues only on the polls where it refreshes
        /// disk usage.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, FixedSizedQueue<IStatistic>> DisksUsageLastHistory { get; set; }
        [JsonIgnore]
        public List<NetworkUsage> NetworkUsage { get; set; }
        [JsonIgnore]
        public Dictionary<string, FixedSizedQueue<IStatistic>> NetworksUsageLastHistory { get; set; }
        [JsonIgnore]
        public Dictionary<string, ValueMetrics> NetworksMetrics { get; set; }
        /// <summary>
        /// Builds a new Application on every read, so changes made to the returned object never
        /// reach Name, Description or ApplicationId.
        /// </summary>
        [JsonIgnore]
        public Application Application => new Application()
        {
            Name = Name,
            Description = Description,
            ApplicationId = ApplicationId
        };

        [JsonIgnore]
        public int ApplicationId { get; set; }

        /// <summary>
        /// The worker sets StatusCode, LogText and Description on this object, so it must be
        /// assigned before the first poll.
        /// </summary>
        [JsonIgnore]
        public Resource Resource { get; set; }
        [JsonIgnore]
        public string Hostname { get; set; }
        /// <summary>
        /// Refreshed only on the first poll and every hundredth poll after that.
        /// </summary>
        [JsonIgnore]
        public string ProcessorsInformation { get; internal set; }
        [JsonIgnore]
        public List<EventLogData> EventLogs { get; set; }

        /// <summary>
        /// Replaced by the worker's background ping task on each poll that has ping options.
        /// </summary>
        [JsonIgnore]
        public List<PingResponseTime> PingResponseTimes { get; internal set; }
        /// <summary>
        /// Keyed by pinged address; each key gets its own queue the first time that address
        /// answers.
        /// </summary>
        public Dictionary<string, FixedSizedQueue<IStatistic>> PingResponseTimesHistory { get; internal set; }
        [JsonIgnore]
        public Dictionary<string, ValueMetrics> PingResponseTimesMetrics { get; set; }
        #endregion
    }
}
