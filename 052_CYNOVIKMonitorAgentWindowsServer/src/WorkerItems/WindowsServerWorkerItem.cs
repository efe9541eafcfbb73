/*
 * Polls one remote Windows server over WMI each time the WorkItem base fires Run, and writes every
 * result into the shared WindowsServerObject. Run connects or reuses a management scope, starts
 * ping in a background task, then reads memory, disks, CPU and network in order. Services,
 * scheduled tasks and event logs are refreshed on their own intervals through timestamp fields. On
 * the first poll and every hundredth after that it also refreshes processor and system
 * information. It then waits for ping, and any exception marks the resource Critical. The Force
 * methods clear a timestamp and call RunNow, and UpdateWindowsServer swaps in a new server object
 * and interval.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.MonitorAgents.Helpers;
using CYNOVIK.MonitorAgent.WindowsServer.Helpers;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data.Interfaces;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using PCLWebUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CYNOVIK.MonitorAgent.WindowsServer.WorkerItems
{
    public class WindowsServerWorkerItem : WorkItem
    {
        /// <summary>
        /// Shared with the code that created this worker; every reading is written here, and
        /// UpdateWindowsServer may replace it.
        /// </summary>
        private WindowsServerObject _windowsServer;
        /// <summary>
        /// Counts completed polls. It goes from 0 up to 100 and is then reset, so on runs 1, 11, …,
        /// 101 the disks are read and on runs 1, 101, 201 the system information is read. It does
        /// not advance when a run throws, so the next run repeats the same choice.
        /// </summary>
        private int _pollingCounter = 0;
        /// <summary>
        /// DateTime.MinValue means never polled, which makes the next Run refresh this list; the
        /// Force methods set it back to that value.
        /// </summary>
        private DateTime lastWindowsServicesPolling = DateTime.MinValue;
        private DateTime lastWindowsScheduledTaskPolling = DateTime.MinValue;
        private DateTime lastEventLogsPolling = DateTime.MinValue;
        /// <summary>
        /// Kept between runs so the WMI connection is reused as long as the address stays the same
        /// and the scope stays connected.
        /// </summary>
        private ManagementScope _managementScope = null;

        /// <summary>
        /// The ref parameters only pass the references in; the worker keeps its own copy of the
        /// server reference, so if the caller later reassigns its variable this worker does not see
        /// it.
        /// </summary>
        internal WindowsServerWorkerItem(ref WindowsServerObject windowsServer, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = "WindowsServerWorkerItem";
            _windowsServer = windowsServer;
        }

        protected override void Run()
        {
            // A disabled server just clears the busy flag; its resource status and old readings
            // stay unchanged.
            if (!_windowsServer.Enabled)
            {
                _windowsServer.IsUpdating = false;
                return;
            }

            _windowsServer.IsUpdating = true;

            try
            {
                System.Diagnostics.Stopwatch _stopwatch = new System.Diagnostics.Stopwatch();
                _stopwatch.Start();
                // The status is reset to Ok before polling, and the catch block below is the only
                // place that changes it to Critical.
                _windowsServer.Resource.StatusCode = ResourceStatusCode.Ok;
                _windowsServer.Resource.LogText = null;

                // Builds the remote WMI namespace path, for example \\server1\root\cimv2 when the
                // address is "server1".
                var path = new ManagementPath(string.Format("\\\\{0}\\root\\cimv2", _windowsServer.Address));

                // A new scope is created when there is none or the address now points at another
                // server; a dropped connection to the same server is reconnected with a fresh
                // scope.
                if (_managementScope == null || _managementScope.Path.Server != path.Server)
                {
                    _managementScope = new ManagementScope(path);
                    _managementScope.Connect();
                }
                else if(!_managementScope.IsConnected)
                {
                    _managementScope = new ManagementScope(string.Format("\\\\{0}\\root\\cimv2", _windowsServer.Address));
                    _managementScope.Connect();
                }

                Task taskPing = null;

                // PingOptions must not be null here, since the Count call would throw and the
                // whole poll would be marked Critical.
                if (_windowsServer.PingOptions.Count > 0 )
                {
                    // Ping runs at the same time as the steps below and uses the same scope; it is
                    // joined near the end of Run.
                    taskPing = Task.Factory.StartNew(() => {
                        _windowsServer.PingResponseTimes = PingHelper.GetPingRemote(_managementScope, _windowsServer);

                        foreach (var item in _windowsServer.PingResponseTimes)
                        {
                            var key = item.Address;

                            if (!_windowsServer.PingResponseTimesHistory.ContainsKey(key))
                            {
                                _windowsServer.PingResponseTimesHistory.Add(key, new VALRITO.Models.Generic.Queues.FixedSizedQueue<IStatistic>(300));
                            }

                            _windowsServer.PingResponseTimesHistory[key].Enqueue(new PingResponseTimeStatistic(item));
                        }
                    });
                }

                // One memory sample is enqueued on every successful run, so with the default 2 s
                // interval the 300-entry queue covers about ten minutes.
                _windowsServer.MemoryUsage = GetMemoryUsage();
                _windowsServer.MemoryUsageLastHistory.Enqueue(new MemoryUsageStatistic(_windowsServer.MemoryUsage));

                // Disks are read every tenth poll, or at once if there is no disk data yet.
                if (_pollingCounter % 10 == 0 || _windowsServer.DisksUsage == null)
                {
                    _windowsServer.DisksUsage = GetDisksUsage();
                    foreach (var disk in _windowsServer.DisksUsage)
                    {
                        var name = disk.Name;
                        if (!_windowsServer.DisksUsageLastHistory.ContainsKey(name))
                        {
                             _windowsServer.DisksUsageLastHistory.Add(name, new VALRITO.Models.Generic.Queues.FixedSizedQueue<IStatistic>(300));
                        }
                        _windowsServer.DisksUsageLastHistory[name].Enqueue(new DiskUsageStatistic(disk));
                    }
                }

                if (_pollingCounter == 0 || _pollingCounter == 100)
                {
                    _windowsServer.ProcessorsInformation = PerformanceHelper.GetProcessorsInformation(_managementScope);
                }

                CpuUsage usage_total;
                // One helper call returns both the per-core list and, through the out parameter,
                // the overall CPU sample.
                _windowsServer.CpuUsageCores = GetCpuUsageCores(out usage_total);
                _windowsServer.CpuUsageOverall = usage_total;
                _windowsServer.CpuUsageOverallLastHistory.Enqueue(new CpuUsageStatistic(_windowsServer.CpuUsageOverall));
                foreach (var cpu in _windowsServer.CpuUsageCores)
                {
                    var key = string.Format("CPU {0}", cpu.Name);
                    if (!_windowsServer.CpuUsageCorsHistory.ContainsKey(key))
                    {
                        _windowsServer.CpuUsageCorsHistory.Add(key, new VALRITO.Models.Generic.Queues.FixedSizedQueue<IStatistic>(300));
                    }
                    _windowsServer.CpuUsageCorsHistory[key].Enqueue(new CpuUsageStatistic(cpu));


                }

                // The previous network sample is passed into the helper along with the scope.
                _windowsServer.NetworkUsage = PerformanceHelper.GetNetworkUsage(_managementScope, _windowsServer.NetworkUsage);

                foreach (var network in _windowsServer.NetworkUsage)
                {
                    var key = network.Name;
                    if (!_windowsServer.NetworksUsageLastHistory.ContainsKey(key))
                    {
                        _windowsServer.NetworksUsageLastHistory.Add(key, new VALRITO.Models.Generic.Queues.FixedSizedQueue<IStatistic>(300));
                    }
                    _windowsServer.NetworksUsageLastHistory[key].Enqueue(new NetworkUsageStatistic(network));
                }

                // Each of these three steps decides for itself whether its own interval has
                // elapsed, and catches and logs its own errors so that Run goes on.
                GetWindowsServices();

                GetWindowsScheduledTasks();

                GetEventLogs();

                // Same schedule as the processor information. If the registry version lookup
                // fails, a placeholder text is used so that the description is still built.
                if (_pollingCounter == 0 || _pollingCounter == 100)
                {
                    string version;
                    try
                    {
                        version = WindowsServerHelper.GetWindowsNameAndVersion(_windowsServer.Address);
                    }
                    catch (Exception ex) {
                        version = $"Windows: Unkown\r\nVersion: Could not get version";
                        this.LogError($"Could not get Windows name and Version for Server '{_windowsServer.Address}' ({@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion"})", ex);
                    }
                    string hostname;
                    // The description is the computer information text followed by the version
                    // text and a CRLF; the helper also returns the hostname.
                    _windowsServer.Resource.Description = $"{WindowsServerHelper.GetComputerInformation(_managementScope, out hostname)}{version}\r\n";
                    _windowsServer.Hostname = hostname;

                    // Reset to 0 here, and the increment below makes it 1, so this block runs
                    // again 100 polls later.
                    _pollingCounter = 0;
                }

                if (taskPing != null)
                {
                    // If the ping task threw, Wait throws an AggregateException, which the outer
                    // catch turns into a Critical status.
                    taskPing.Wait();
                }


                _pollingCounter++;
                
                LogDebug($"Time used to get resources status {_stopwatch.Elapsed.TotalMilliseconds} ms");
                _stopwatch.Stop();
            }
            catch (Exception ex)
            {
                // Any failure in the poll, including connecting or waiting for ping, marks the
                // resource Critical with the exception message; readings already written this run
                // are left in place.
                LogError("Failed to get resource status", ex);
                _windowsServer.Resource.StatusCode = ResourceStatusCode.Critical;
                _windowsServer.Resource.LogText = $"An error occurred while fetching information about the server see diagnostics log for more information. Exception {ex.Message}";
            }

            // Reached after both success and failure, so the busy flag never stays set after Run.
            _windowsServer.IsUpdating = false;
        }

        /// <summary>
        /// Marks the server busy at once and clears the services timestamp, so the run that RunNow
        /// triggers reloads services whatever their interval.
        /// </summary>
        internal void ForceWindowsServiceUpdate()
        {
            _windowsServer.IsUpdating = true;
            lastWindowsServicesPolling = DateTime.MinValue;

            RunNow();
        }

        /// <summary>
        /// Same as the services version, but for scheduled tasks.
        /// </summary>
        internal void ForceWindowsScheduledTaskUpdate()
        {
            _windowsServer.IsUpdating = true;
            lastWindowsScheduledTaskPolling = DateTime.MinValue;

            RunNow();
        }

        /// <summary>
        /// Same as the services version, but for event logs, which otherwise refresh only every 60
        /// s.
        /// </summary>
        internal void ForceEventLogsUpdate()
        {
            _windowsServer.IsUpdating = true;
            lastEventLogsPolling = DateTime.MinValue;

            RunNow();
        }

        private void GetWindowsScheduledTasks()
        {
            if (_windowsServer.WindowsScheduledTaskOptions.Enabled)
            {
                // Refreshes when there is no list yet, when forced, or when the interval has
                // passed. For example, with PollingInterval 300 and the last refresh at t, the
                // next refresh comes on the first run after t+300 s.
                if (_windowsServer.WindowsScheduledTasks == null || lastWindowsScheduledTaskPolling == DateTime.MinValue || lastWindowsScheduledTaskPolling.AddSeconds(_windowsServer.WindowsScheduledTaskOptions.PollingInterval) < DateTime.UtcNow)
                {
                    // The timestamp is stamped before the call, so a failed load keeps the old
                    // list and is not retried until the interval passes, unless the list is still
                    // null.
                    lastWindowsScheduledTaskPolling = DateTime.UtcNow;
                    
                    try
                    {
                        _windowsServer.WindowsScheduledTasks = WindowsScheduledTaskHelper.GetWindowsScheduledTasks(_windowsServer.Address, _windowsServer.WindowsScheduledTaskOptions.IncludeMicrosoftWindows);

                        LogDebug($"Refreshed list of Windows Scheduled Tasks found {_windowsServer.WindowsScheduledTasks.Count}");
                    }
                    catch (Exception ex)
                    {
                        LogError("Could not load Windows Schedulerd Tasks status", ex);
                    }
                }
            }
            else
            {
                // When disabled the list is emptied, not left holding old tasks.
                _windowsServer.WindowsScheduledTasks = new List<WindowsScheduledTask>();
            }
        }

        private void GetEventLogs()
        {
            if (_windowsServer.EventLogOptions.Count > 0)
            {
                // Event logs use a fixed 60-second interval instead of a setting.
                if (_windowsServer.EventLogs == null || lastEventLogsPolling == DateTime.MinValue || lastEventLogsPolling.AddSeconds(60) < DateTime.UtcNow)
                {
                    lastEventLogsPolling = DateTime.UtcNow;

                    try
                    {
                        _windowsServer.EventLogs = EventLogHelper.GetEventLogs(_windowsServer.Address, _windowsServer.EventLogOptions);

                        LogDebug($"Refreshed list of Event Logs found {_windowsServer.EventLogs.Count}");
                    }
                    catch (Exception ex)
                    {
                        LogError("Could not load Event Logs", ex);
                    }
                }
            }
            else
            {
                // With no event log options configured, any earlier entries are cleared.
                _windowsServer.EventLogs = new List<EventLogData>();
            }
        }

        private void GetWindowsServices()
        {
            if (_windowsServer.WindowsServicesOptions.Enabled)
            {
                if (_windowsServer.WindowsServices == null || lastWindowsServicesPolling == DateTime.MinValue || lastWindowsServicesPolling.AddSeconds(_windowsServer.WindowsServicesOptions.PollingInterval) < DateTime.UtcNow)
                {
                    lastWindowsServicesPolling = DateTime.UtcNow;

                    try
                    {
                        _windowsServer.WindowsServices = WindowsServicesHelper.GetWindowsServices(_windowsServer.Address);

                        LogDebug($"Refreshed list of Windows Services, found {_windowsServer.WindowsServices.Count}");

                        // Filters remove services whose ServiceName or DisplayName matches a
                        // regex. IsMatch finds matches anywhere in the name unless the pattern is
                        // anchored, so the filter "SQL" also removes "MSSQLSERVER".
                        if (_windowsServer.WindowsServicesOptions.WindowsServiceFilters != null && _windowsServer.WindowsServicesOptions.WindowsServiceFilters.Count > 0)
                        {
                            var exclude = new List<VALRITO.Models.Generic.Windows.Services.WindowsServiceDetails>();
                            foreach (var filter in _windowsServer.WindowsServicesOptions.WindowsServiceFilters)
                            {
                                
                                if (!string.IsNullOrWhiteSpace(filter.ServiceNameFilter))
                                {
                                    // AddRange runs the query at once, so each lambda uses the
                                    // filter of the current loop pass.
                                    exclude.AddRange(_windowsServer.WindowsServices.Where(ws => Regex.IsMatch(ws.ServiceName, filter.ServiceNameFilter)));
                                }

                                if (!string.IsNullOrWhiteSpace(filter.DisplayNameFilter))
                                {
                                    exclude.AddRange(_windowsServer.WindowsServices.Where(ws => Regex.IsMatch(ws.DisplayName, filter.DisplayNameFilter)));
                                }
                            }

                            if (exclude.Count > 0)
                            {
                                // Except removes every excluded service; a service matched by
                                // several filters is still removed only once.
                                _windowsServer.WindowsServices = _windowsServer.WindowsServices.Except(exclude).ToList();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError("Could not load Services status", ex);
                    }
                }
            }
            else
            {
                // When disabled the list is set empty, so consumers do not see old services.
                _windowsServer.WindowsServices = new List<VALRITO.Models.Generic.Windows.Services.WindowsServiceDetails>();
            }
        }

        private List<CpuUsage> GetCpuUsageCores(out CpuUsage total)
        {
            return PerformanceHelper.GetProcessorUsageCores(_managementScope, out total);
        }

        private MemoryUsage GetMemoryUsage()
        {
            var memory = PerformanceHelper.GetFreeMemoryFromManagment(_managementScope);

            return memory;
        }

        private List<DiskUsage> GetDisksUsage()
        {
            return PerformanceHelper.GetDisksUsage(_managementScope);
        }
        
        /// <summary>
        /// Swaps in a new server object for later runs and resets the timer from its
        /// PollingInterval in seconds, for example 2 becomes 2000 ms. The old counters, timestamps
        /// and scope are kept.
        /// </summary>
        internal void UpdateWindowsServer(WindowsServerObject windowsServer)
        {
            _windowsServer = windowsServer;

            base.UpdateInterval(VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(windowsServer.PollingInterval));
        }
    }
}
