/*
 * Keeps track of the configured Windows servers and builds the single Source object that reports
 * them. CheckForChanges compares the server list in the settings with _activeWindowsServers using
 * the name and address comparer. It sorts the results into deleted, new and updated lists, which
 * callers read through the getters and empty through the Remove and Reset methods. On the first
 * run it restores saved metric history from Metrics.json next to the executable. GetSource waits
 * for each enabled active server to finish updating, then turns its collected data into
 * applications and resources.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.WindowsServer.Helpers;
using VALRITO.Libraries.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics;
using System.IO;

namespace CYNOVIK.MonitorAgent.WindowsServer
{
    public class SourceManager : Log4NetLogger
    {
        private Source _source;
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// The next id handed out. It starts at 1 and goes up by one for each server that becomes
        /// new, and it is never reset by Reload. So servers get ids 1, 2, 3 in the order they are
        /// found.
        /// </summary>
        private int _lastCreatedApplicationId = 1;
        public List<WindowsServerObject> _activeWindowsServers;
        public List<WindowsServerObject> _deletedWindowsServers;
        /// <summary>
        /// Created only when the first new server is found, so GetNewwindowsServers returns null
        /// until then.
        /// </summary>
        public List<WindowsServerObject> _newWindowsServers;
        public List<WindowsServerObject> _updatedWindowsServers;

        public SourceManager(ref IServiceSettings settings)
            : base(ref settings, "SourceManager")
        {
            _settings = (ExtendedServiceSettings)settings;
            _activeWindowsServers = new List<WindowsServerObject>();
            _source = new Source
            {
                Extensions = SourceExtensions.Metrics | SourceExtensions.Events,
                Categories = CategoriesHelper.CreateCategories()
            };
        }

        public Source GetSource()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // The same _source instance is returned on every call and its lists are replaced each
            // time. Callers therefore share one object that the next call will overwrite.
            _source.Resources.Clear();

            List<Application> applications = new List<Application>();
            List<Resource> resources = new List<Resource>();

            foreach (WindowsServerObject windowsServer in _activeWindowsServers.Where(s => s.Enabled))
            {
                // Waits in 50-unit sleeps until the server's update finishes, so a half-written
                // set of readings is never turned into resources. A flag that never clears blocks
                // this call.
                while (windowsServer.IsUpdating)
                {
                    Thread.Sleep(50);
                }

                applications.Add(windowsServer.Application);

                // Each kind of reading is added only when data exists and its option is active.
                // For the free-disk and free-memory checks, that means an EvaluationType other
                // than None. Event logs and pings need at least one configured option.
                if (windowsServer.DisksUsage != null && windowsServer.FreeDisk.EvaluationType != Models.Settings.FreeEvaluationType.None)
                {
                    resources.AddRange(DiskHelper.ConvertToResources(windowsServer));
                }

                if (windowsServer.MemoryUsage != null && windowsServer.FreeMemory.EvaluationType != Models.Settings.FreeEvaluationType.None)
                {
                    resources.AddRange(MemoryHelper.ConvertToResources(windowsServer));
                }

                if (windowsServer.CpuUsageOverall != null && windowsServer.CpuUsageLimitOverall.Enabled)
                {
                    resources.AddRange(CpuHelper.ConvertOverallToResources(windowsServer));
                }

                if (windowsServer.CpuUsageCores != null && windowsServer.CpuUsageLimitCores.Enabled)
                {
                    resources.AddRange(CpuHelper.ConvertCoresToResources(windowsServer));
                }

                if (windowsServer.NetworkUsage != null && windowsServer.NetworkUsageLimit.Enabled)
                {
                    resources.AddRange(NetworkHelper.ConvertToResources(windowsServer));
                }

                if (windowsServer.WindowsServices != null && windowsServer.WindowsServicesOptions.Enabled)
                {
                    resources.AddRange(WindowsServicesHelper.ConvertToResources(windowsServer));
                }

                if (windowsServer.WindowsScheduledTasks != null && windowsServer.WindowsScheduledTaskOptions.Enabled)
                {
                    resources.AddRange(WindowsScheduledTaskHelper.ConvertToResources(windowsServer));
                }

                if (windowsServer.EventLogs != null && windowsServer.EventLogOptions.Count > 0)
                {
                    resources.AddRange(EventLogHelper.ConvertToResources(windowsServer));
                }

                if (windowsServer.PingResponseTimes != null && windowsServer.PingOptions.Count > 0)
                {
                    resources.AddRange(PingHelper.ConvertToResources(windowsServer));
                }

                // The server's own Resource, set up when the server was first found as new, is
                // added after its measurement resources.
                if (windowsServer.Resource != null)
                {
                    resources.Add(windowsServer.Resource);
                }
            }

            _source.Applications = applications;
            _source.Resources = resources;

            // timeToCollect is taken from the same stopwatch as the total, so both numbers in the
            // message are the same elapsed time.
            double timeToCollect = stopwatch.Elapsed.TotalMilliseconds;
            if (timeToCollect > 0)
            {
                LogDebug(string.Format("Time used to deliver source {0} ms after waiting for data update in {1} ms", stopwatch.Elapsed.TotalMilliseconds, timeToCollect));
            }
            else
            {
                LogDebug(string.Format("Time used to deliver source {0} ms", stopwatch.Elapsed.TotalMilliseconds, timeToCollect));
            }
            return _source;
        }

        public void Init()
        {
            CheckForChanges(true);
        }

        public void Reload()
        {
            CheckForChanges(false);
        }

        private static string ReadFromMetricsFile()
        {
            // The path is based on the folder of the running executable, not the working
            // directory, so Metrics.json is found however the service was started.
            string basePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

            string json;
            using (StreamReader r = new StreamReader(Path.Combine(basePath, "Metrics.json")))
            {
                json = r.ReadToEnd();
                r.Close();
            }
            return json;
        }

        private static void WriteToMetricsFile(string metrics)
        {
            string basePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            File.WriteAllText(Path.Combine(basePath, "Metrics.json"), metrics);
        }

        /// <summary>
        /// Writes any object as compact JSON to Metrics.json, replacing its contents.
        /// ReadFromMetricsFileJson reads it back in the same shape.
        /// </summary>
        public static void WriteToMetricsFileJson<T>(T settingsModel)
        {
            JObject json = JObject.FromObject(settingsModel);
            WriteToMetricsFile(json.ToString(Formatting.None,new JsonConverter[] { }));
        }

        private static T ReadFromMetricsFileJson<T>()
        {
            return JsonConvert.DeserializeObject<T>(ReadFromMetricsFile());
        }

        private void CheckForChanges(bool firstRun)
        {
            INameAdress_Comparer windowsServerComparer = new INameAdress_Comparer();

            MetricsModel oldMetricsModel = null;
            if (firstRun)
            {
                // Any read or parse error is swallowed and a missing result becomes an empty
                // MetricsModel. A first start with no file or a damaged file therefore just begins
                // with no history.
                try
                {
                    oldMetricsModel = ReadFromMetricsFileJson<MetricsModel>();
                }
                catch { }
                finally
                {
                    if (oldMetricsModel == null)
                    {
                        oldMetricsModel = new MetricsModel();
                    }
                }

            }

            // Deleted means active servers that the settings no longer contain. This list is
            // rebuilt from scratch on every check.
            _deletedWindowsServers = _activeWindowsServers.Where(s => !_settings.WindowsServers.Contains(s, windowsServerComparer)).ToList();

            foreach (WindowsServerObject server in _settings.WindowsServers)
            {
                // A configured server that is already active goes to the updated list once, even
                // if checks repeat. Any other server goes to the new list.
                if (_activeWindowsServers.Contains(server, windowsServerComparer))
                {
                    if (_updatedWindowsServers == null)
                    {
                        _updatedWindowsServers = new List<WindowsServerObject>();
                    }
                    if (!_updatedWindowsServers.Contains(server, windowsServerComparer))
                    {
                        _updatedWindowsServers.Add(server);
                    }
                }
                else
                {
                    if (_newWindowsServers == null)
                    {
                        _newWindowsServers = new List<WindowsServerObject>();
                    }
                    // A server already waiting in the new list is skipped. This keeps it from
                    // getting a second id or Resource if Reload runs before the new list is
                    // emptied.
                    if (!_newWindowsServers.Contains(server, windowsServerComparer))
                    {
                        server.ApplicationId = _lastCreatedApplicationId++;
                        // Saved history is brought back only on the first run. Servers added later
                        // through Reload start with empty metrics.
                        if (firstRun && oldMetricsModel != null && oldMetricsModel.Metrics != null)
                        {
                            MetricsInFile metricsInFile = oldMetricsModel.Metrics.FirstOrDefault(m => windowsServerComparer.Equals(m, server));
                            if (metricsInFile != null)
                            {
                                server.MemoryMetrics = new ValueMetrics(metricsInFile.Memory);
                                server.CpuOverallMetrics = new ValueMetrics(metricsInFile.CpuOverall);
                                foreach (var cpuCore in metricsInFile.CpuCores)
                                {
                                    // Dictionary.Add throws if the server's dictionary already has
                                    // the key. Here it holds only what this restore puts in.
                                    server.CpuCoresMetrics.Add(cpuCore.Key, new ValueMetrics(cpuCore.Value));
                                }
                                foreach (var disk in metricsInFile.Disks)
                                {
                                    server.DisksMetrics.Add(disk.Key, new ValueMetrics(disk.Value));
                                }
                                foreach (var network in metricsInFile.Networks)
                                {
                                    server.NetworksMetrics.Add(network.Key, new ValueMetrics(network.Value));
                                }
                                foreach (var pingResponseTime in metricsInFile.PingResponseTimes)
                                {
                                    server.PingResponseTimesMetrics.Add(pingResponseTime.Key, new ValueMetrics(pingResponseTime.Value));
                                }
                            }
                        }

                        server.Resource = new Resource
                        {
                            Name = server.Name,
                            ApplicationId = server.ApplicationId,
                            CategoryId = WindowsServerCategories.WindowsServer
                        };
                        _newWindowsServers.Add(server);
                    }
                }
            }
        }

        public List<WindowsServerObject> GetDeletedwindowsServers()
        {
            List<WindowsServerObject> list = _deletedWindowsServers;
            return list;
        }

        public List<WindowsServerObject> GetNewwindowsServers()
        {
            List<WindowsServerObject> list = _newWindowsServers;
            return list;
        }

        /// <summary>
        /// Hands over the current updated list and puts an empty one in its place. Each update is
        /// therefore returned once, and the returned list is never null.
        /// </summary>
        public List<WindowsServerObject> GetUpdatedwindowsServersAndReset()
        {
            if (_updatedWindowsServers == null) { _updatedWindowsServers = new List<WindowsServerObject>(); }
            List<WindowsServerObject> list = _updatedWindowsServers;
            _updatedWindowsServers = new List<WindowsServerObject>();
            return list;
        }

        public void RemoveFromNewwindowsServers(List<WindowsServerObject> newServices)
        {
            // The loop stops only when the list passed in gets shorter. That happens when it is
            // the same instance as _newWindowsServers, as returned by GetNewwindowsServers, and
            // the loop then empties that shared list.
            while (newServices.Count > 0)
            {
                _newWindowsServers.Remove(newServices[0]);
            }
        }

        public void RemoveFromDeletedwindowsServers(List<WindowsServerObject> deletedServices)
        {
            // Same rule as above. The list passed in must be the instance returned by
            // GetDeletedwindowsServers for the loop to end.
            while (deletedServices.Count > 0)
            {
                _deletedWindowsServers.Remove(deletedServices[0]);
            }
        }
    }
}
