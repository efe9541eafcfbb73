/*
 * Each run rolls the newest usage samples of every enabled server in
 * SourceManager._activeWindowsServers into per-server ValueMetrics aggregates. It covers memory,
 * overall CPU, CPU per core, disk, network and ping, and the keyed aggregates use the same keys as
 * the history dictionaries they come from. At most once per two minutes it then copies all enabled
 * servers' aggregates into a MetricsModel and passes it to SourceManager.WriteToMetricsFileJson.
 * WindowsServerCoordinatorWorkerItem also adds servers to and removes them from
 * _activeWindowsServers. Any exception ends the current run and is logged.
 */
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics;
using System;
using System.Linq;

namespace CYNOVIK.MonitorAgent.WindowsServer.WorkerItems
{
    public class MetricsWorkerItem
        : WorkItem
    {
        private SourceManager _sourceManager;
        /// <summary>
        /// Starting at construction time means the first file write can only happen in a run that
        /// begins more than two minutes after the item is created.
        /// </summary>
        private DateTime _lastSave = DateTime.UtcNow;

        private ExtendedServiceSettings _settings;

        internal MetricsWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings)
            : base(interval, currentUser, ref settings)
        {
            WorkItemName = "MetricsWorkerItem";

            // The explicit cast throws InvalidCastException if the settings object passed in is
            // any other IServiceSettings implementation.
            _settings = (ExtendedServiceSettings)settings;

            _sourceManager = sourceManager;
        }

        protected override void Run()
        {
            try
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                // Disabled servers are skipped, so their aggregates keep whatever they held before
                // and are left out of the saved file.
                foreach (WindowsServerObject windowsServer in _sourceManager._activeWindowsServers.Where(s => s.Enabled))
                {
                    // Memory
                    CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces.IStatistic lastMemory = windowsServer.MemoryUsageLastHistory.GetLastOrDefault();

                    // A null result means the history holds no sample yet, and the aggregate is
                    // left unchanged; the last sample's LogDateTime is the timestamp handed to
                    // PushData.
                    if (lastMemory != null)
                    {
                        windowsServer.MemoryMetrics.PushData(windowsServer.MemoryUsageLastHistory, lastMemory.LogDateTime);
                    }

                    CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces.IStatistic lastCpuOverall = windowsServer.CpuUsageOverallLastHistory.GetLastOrDefault();

                    if (lastCpuOverall != null)
                    {
                        windowsServer.CpuOverallMetrics.PushData(windowsServer.CpuUsageOverallLastHistory, lastCpuOverall.LogDateTime);
                    }

                    // Cpu per cor
                    foreach (var keyValuePair in windowsServer.CpuUsageCorsHistory)
                    {
                        CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces.IStatistic lastCpu = keyValuePair.Value.GetLastOrDefault();

                        if (lastCpu != null)
                        {
                            // An aggregate for a core is created only once its history has a
                            // sample, so cores with empty histories never get a key here and never
                            // appear in the saved file.
                            if (!windowsServer.CpuCoresMetrics.ContainsKey(keyValuePair.Key))
                            {
                                windowsServer.CpuCoresMetrics.Add(keyValuePair.Key, new ValueMetrics());
                            }

                            windowsServer.CpuCoresMetrics[keyValuePair.Key].PushData(keyValuePair.Value, lastCpu.LogDateTime);
                        }
                    }

                    // Disk
                    foreach (var keyValuePair in windowsServer.DisksUsageLastHistory)
                    {
                        CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces.IStatistic lastDisk = keyValuePair.Value.GetLastOrDefault();

                        if (lastDisk != null)
                        {
                            // Created the first time this disk key has a sample, in the same way
                            // as the CPU core aggregates.
                            if (!windowsServer.DisksMetrics.ContainsKey(keyValuePair.Key))
                            {
                                windowsServer.DisksMetrics.Add(keyValuePair.Key, new ValueMetrics());
                            }

                            windowsServer.DisksMetrics[keyValuePair.Key].PushData(keyValuePair.Value, lastDisk.LogDateTime);
                        }
                    }

                    // Networks
                    foreach (var keyValuePair in windowsServer.NetworksUsageLastHistory)
                    {
                        CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces.IStatistic lastNetwork = keyValuePair.Value.GetLastOrDefault();

                        if (lastNetwork != null)
                        {
                            // Created the first time this network key has a sample, in the same
                            // way as the CPU core aggregates.
                            if (!windowsServer.NetworksMetrics.ContainsKey(keyValuePair.Key))
                            {
                                windowsServer.NetworksMetrics.Add(keyValuePair.Key, new ValueMetrics());
                            }

                            windowsServer.NetworksMetrics[keyValuePair.Key].PushData(keyValuePair.Value, lastNetwork.LogDateTime);
                        }
                    }

                    // PingResponseTimes
                    foreach (var keyValuePair in windowsServer.PingResponseTimesHistory)
                    {
                        CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces.IStatistic lastPing = keyValuePair.Value.GetLastOrDefault();

                        if (lastPing != null)
                        {
                            // Created the first time this ping key has a sample, in the same way
                            // as the CPU core aggregates.
                            if (!windowsServer.PingResponseTimesMetrics.ContainsKey(keyValuePair.Key))
                            {
                                windowsServer.PingResponseTimesMetrics.Add(keyValuePair.Key, new ValueMetrics());
                            }

                            windowsServer.PingResponseTimesMetrics[keyValuePair.Key].PushData(keyValuePair.Value, lastPing.LogDateTime);
                        }
                    }
                }

                // The comparison is strict. With a last save at 10:00:00, a run at exactly
                // 10:02:00 does not save and one at 10:02:01 does, so the real spacing is two
                // minutes rounded up to the next run.
                if (_lastSave.AddMinutes(2) < DateTime.UtcNow)
                {
                    // A new model is built on each save and holds a snapshot of every enabled
                    // server, not only the servers that changed.
                    MetricsModel model = new MetricsModel();

                    foreach (WindowsServerObject windowsServer in _sourceManager._activeWindowsServers.Where(s => s.Enabled))
                    {
                        MetricsInFile metricsInFile = new MetricsInFile()
                        {
                            Name = windowsServer.Name,
                            Address = windowsServer.Address,
                            Memory = new MemoryMetricsInFile(windowsServer.MemoryMetrics),
                            CpuOverall = new CpuMetricsInFile(windowsServer.CpuOverallMetrics),
                        };

                        foreach (var item in windowsServer.CpuCoresMetrics)
                        {
                            metricsInFile.CpuCores.Add(item.Key, new CpuMetricsInFile(item.Value));
                        }

                        foreach (var item in windowsServer.DisksMetrics)
                        {
                            metricsInFile.Disks.Add(item.Key, new DiskMetricsInFile(item.Value));
                        }

                        foreach (var item in windowsServer.NetworksMetrics)
                        {
                            metricsInFile.Networks.Add(item.Key, new NetworkMetricsInFile(item.Value));
                        }

                        foreach (var item in windowsServer.PingResponseTimesMetrics)
                        {
                            metricsInFile.PingResponseTimes.Add(item.Key, new PingResponseTimeMetricsInFile(item.Value));
                        }

                        model.Metrics.Add(metricsInFile);
                    }

                    SourceManager.WriteToMetricsFileJson(model);

                    // The timestamp is updated only after the write returns, so a failed write
                    // goes to the catch block and is tried again on the next run.
                    _lastSave = DateTime.UtcNow;
                }

                // The reported time includes the file write on runs that save.
                LogDebug(string.Format("Time used to archive graph data {0} ms", sw.Elapsed.TotalMilliseconds));

                sw.Stop();
            }
            catch (Exception e)
            {
                // Servers after the failing one get no update in this run, but aggregates already
                // pushed keep their new data.
                LogError("Failed to archive graph data", e);
            }
        }
    }
}
