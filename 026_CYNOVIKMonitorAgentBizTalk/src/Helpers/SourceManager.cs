/*
 * Gathers the BizTalk monitoring state that other components push in through the update methods,
 * and assembles it into one Source on request. Each list-update method replaces its stored list
 * and sets a matching done flag. GetSource polls until IsFullyUpdated reports every required flag
 * set, throwing after 60 seconds, and then builds categories, applications and a combined resource
 * list. ApplicationsUpdate merges the application dictionary in place and calls RequireFullUpdate
 * when applications appear, disappear or change id or name, so the next GetSource waits for fresh
 * data. Instance statistics are buffered under a lock, and Init seeds throttling metrics from a
 * Metrics.json file next to the executable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Contracts;
using System.Diagnostics;
using System.Threading;
using CYNOVIK.MonitorAgent.BizTalk.Connectors;
using CYNOVIK.MonitorAgent.BizTalk.Connectors.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models.Data;
using CYNOVIK.MonitorAgent.BizTalk.Models.Metrics;
using VALRITO.Libraries.Service.WorkItems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// Derives from Log4NetLogger, which provides LogDebug and receives the settings by ref along
    /// with the logger name "SourceManager".
    /// </summary>
    public class SourceManager : Log4NetLogger
    {
        public string BizTalkGroupName { get; set; }

        /// <summary>
        /// A single Source object is reused: GetSource overwrites its Categories, Applications and
        /// Resources on every call and returns the same instance.
        /// </summary>
        private Source _source;
        /// <summary>
        /// Hosts are keyed by name and merged entry by entry in ResourcesUpdateHosts instead of
        /// being replaced, and they have no done flag, so they never hold up GetSource.
        /// </summary>
        private Dictionary<string, Resource> _resourcesHosts;
        private List<Resource> _resourcesInstances;
        private List<Resource> _resourcesReceiveLocation;
        private List<Resource> _resourcesSendPortGroup;
        private List<Resource> _resourcesOrchestration;
        private List<Resource> _resourcesSendPorts;
        private List<Resource> _resourcesHealthCheck;
        private List<Resource> _resourcesTracking;
        private List<Resource> _resourcesHealthCheckThrottling;
        /// <summary>
        /// Set by UpdatePipelines and turned into resources by PipelineHelper.ConvertToResource at
        /// the end of GetSource.
        /// </summary>
        private List<BizTalkPipelineTracking> _pipelineTracking;
        public BizTalkPerformanceCounters _performanceCountersMetrics;

        /// <summary>
        /// Passed by ref to the SQLConnector constructor, and ApplicationsUpdate edits this
        /// dictionary and its Application objects in place, so the same dictionary object is kept
        /// for the lifetime of the manager.
        /// </summary>
        public Dictionary<int, Application> _applications;

        /// <summary>
        /// Each flag is set to true by its matching update method. IsFullyUpdated checks all of
        /// them except the tracking flag, and RequireFullUpdate clears most of them again.
        /// </summary>
        private bool _resourcesUpdateInstancesDone = false;
        private bool _resourcesUpdateReceiveLocationsDone = false;
        private bool _resourcesUpdateSendPortGroupsDone = false;
        private bool _resourcesUpdateOrchestrationsDone = false;
        private bool _resourcesUpdateSendPortsDone = false;
        private bool _resourcesUpdateHealthCheckDone = false;
        private bool _resourcesUpdateTrackingCheckDone = false;
        private bool _resourcesUpdatePipelineTrackingDone = false;
        private bool _resourcesUpdateHealthCheckThrottlingDone = false;
        private bool _performanceCounterUpdateDone = false;

        /// <summary>
        /// True from construction until GetSource sees a full update. RequireFullUpdate sets it
        /// back to true so that the next GetSource blocks again.
        /// </summary>
        public bool Updating { get; set; }

        /// <summary>
        /// Only stored by ThrottlingStateUpdate and read by GetThrottlingState; nothing else in
        /// this class uses it.
        /// </summary>
        private bool IsThrottling = false;

        public EvsaVelTalkConnector Connector;
        public ExtendedServiceSettings _settings;

        /// <summary>
        /// Buffer of instance statistics, appended to by PushInstanceMetrics and swapped out by
        /// GetInstancesMetrics, both under _instancesMetricsLock.
        /// </summary>
        public List<InstancesStatistic> _instancesMetrices = new List<InstancesStatistic>();
        private object _instancesMetricsLock = new object();
        public WorkItemController workItemController;

        /// <summary>
        /// The settings must really be ExtendedServiceSettings, because the cast below throws
        /// InvalidCastException for any other implementation.
        /// </summary>
        public SourceManager(ref IServiceSettings settings, ref WorkItemController workItemController) : base(ref settings, "SourceManager")
        {
            this.workItemController = workItemController;
            _settings = (ExtendedServiceSettings) settings;
            Updating = true;
            _applications = new Dictionary<int, Application>();
            _resourcesHosts = new Dictionary<string, Resource>();
            _resourcesInstances = new List<Resource>();
            _resourcesReceiveLocation = new List<Resource>();
            _resourcesSendPortGroup = new List<Resource>();
            _resourcesOrchestration = new List<Resource>();
            _resourcesSendPorts = new List<Resource>();
            _resourcesHealthCheck = new List<Resource>();
            // Goes through ResourcesUpdateTracking instead of a plain new list, so the five fixed
            // tracking resources exist and the tracking flag is true from the start.
            ResourcesUpdateTracking(new List<Resource>());
            _resourcesHealthCheckThrottling = new List<Resource>();
            _performanceCountersMetrics = new BizTalkPerformanceCounters();

            _source = new Source()
            {
                Extensions = SourceExtensions.Categories | SourceExtensions.Applications,
            };

            // Replaces the list already created by the field initializer with another empty list.
            _instancesMetrices = new List<InstancesStatistic>();
            
            Connector = new SQLConnector(ref settings,
                ref _applications);
        }

        /// <summary>
        /// Blocks the caller, checking every 100 ms, until all pushed data is present. It then
        /// rebuilds the Source from the current fields.
        /// </summary>
        public Source GetSource()
        {
            Stopwatch s = new Stopwatch();
            s.Start();

            LogDebug($"GetSource");
            double time_for_waiting = 0;

            // If Updating is already false, for example after an earlier successful call with no
            // RequireFullUpdate since, the loop is skipped and the source is built at once.
            while (Updating)
            {
                if (IsFullyUpdated())
                {
                    Updating = false;
                    break;
                }
                // After more than 60 s the method throws with the state of the flags listed.
                // Updating stays true, so a later call starts a fresh 60-second wait.
                if (s.Elapsed.TotalSeconds > 60)
                {
                    var t = string.Format("_resourcesUpdateReceiveLocationsDone: {0}\r\n" +
                                          "_resourcesUpdateSendPortGroupsDone: {1}\r\n" +
                                          "_resourcesUpdateOrchestrationsDone: {2}\r\n" +
                                          "_resourcesUpdateSendPortsDone: {3}\r\n" +
                                          "_resourcesUpdateHealthCheckDone: {4}\r\n" +
                                          "_resourcesUpdateHealthCheckThrottlingDone: {5}\r\n" +
                                          "_resourcesUpdateTrackingDone: {6}\r\n" +
                                          "_performanceCounterUpdateDone: {7}\r\n" +
                                          "_resourcesUpdatePipelineTrackingDone: {8}\r\n",
                        _resourcesUpdateReceiveLocationsDone,
                        _resourcesUpdateSendPortGroupsDone,
                        _resourcesUpdateOrchestrationsDone,
                        _resourcesUpdateSendPortsDone,
                        _resourcesUpdateHealthCheckDone,
                        _resourcesUpdateHealthCheckThrottlingDone,
                        _resourcesUpdateTrackingCheckDone,
                        _performanceCounterUpdateDone,
                        _resourcesUpdatePipelineTrackingDone);
                     
                    throw new Exception($"Timeout while waiting for the internal source, status: {t}, waited for more than 60 seconds");
                }
                Thread.Sleep(100);
            }
            // Milliseconds spent before assembly begins, reported separately in the debug log
            // below.
            time_for_waiting = s.Elapsed.TotalMilliseconds;


            // Categories are recreated on every call from the SuspendedInstancesByService setting
            // instead of being cached.
            _source.Categories = CategoriesHelper.CreateCategories(_settings.SuspendedInstancesByService);
            _source.Applications = _applications.Select(kv => kv.Value).ToList();

            // A new list is built each time, in this order: hosts, send ports, receive locations,
            // send port groups, orchestrations, instances, health checks, throttling, tracking and
            // then pipelines.
            List<Resource> resourceList = new List<Resource>();
            resourceList.AddRange(_resourcesHosts.Select(kv => kv.Value));
            resourceList.AddRange(_resourcesSendPorts);
            resourceList.AddRange(_resourcesReceiveLocation);
            resourceList.AddRange(_resourcesSendPortGroup);
            resourceList.AddRange(_resourcesOrchestration);
            resourceList.AddRange(_resourcesInstances);
            resourceList.AddRange(_resourcesHealthCheck);
            resourceList.AddRange(_resourcesHealthCheckThrottling);
            resourceList.AddRange(_resourcesTracking);
            resourceList.AddRange(PipelineHelper.ConvertToResource(_pipelineTracking,_settings));

            _source.Resources = resourceList;

            if (time_for_waiting > 0)
            {
                LogDebug($"Time used to deliver source {s.Elapsed.TotalMilliseconds} ms " +
                         $"after waiting for data update in {time_for_waiting} ms");
            }
            else
            {
                LogDebug($"Time used to deliver source {s.Elapsed.TotalMilliseconds} ms");
            }

            s.Stop();
            return _source;
        }

        /// <summary>
        /// Stores the list that GetSource converts to resources and marks pipeline tracking as
        /// received.
        /// </summary>
        internal void UpdatePipelines(List<BizTalkPipelineTracking> list)
        {
            _resourcesUpdatePipelineTrackingDone = true;
            _pipelineTracking = list;
        }

        /// <summary>
        /// Appends under the lock so pushes from several threads do not corrupt the list. A null
        /// list makes AddRange throw ArgumentNullException.
        /// </summary>
        internal void PushInstanceMetrics(List<InstancesStatistic> list)
        {
            lock (_instancesMetricsLock)
            {
                this._instancesMetrices.AddRange(list);
            }
        }
        
        /// <summary>
        /// Hands over the whole buffer and starts a new one inside the lock, so each statistic is
        /// returned once. For example, pushes of 3 and then 2 items give 5 on this call and an
        /// empty list on the next.
        /// </summary>
        internal List<InstancesStatistic> GetInstancesMetrics()
        {
            List<InstancesStatistic> return_var;
            lock (_instancesMetricsLock)
            {
                return_var = _instancesMetrices;
                _instancesMetrices = new List<InstancesStatistic>();
            }
            return return_var;    
        }

        /// <summary>
        /// Runs the first-run path of CheckForChanges, which loads the throttling metric
        /// definitions.
        /// </summary>
        public void Init()
        {
            CheckForChanges(true);
        }

        public void Reload()
        {
            CheckForChanges(false);
        }

        /// <summary>
        /// On the first run it reads Metrics.json into a MetricsModel. Any read or parse error is
        /// swallowed and an empty model is used, and each metric is added to ThrottlingMetrics
        /// under its Name.
        /// </summary>
        private void CheckForChanges(bool firstRun)
        {
            MetricsModel mModel=null;
            if (firstRun)
            {
                try
                {
                    mModel = ReadFromMetricsFileJson<MetricsModel>();
                }
                catch
                {
                }
                finally
                {
                    // This is inside finally, so it runs whether or not the read threw, and it
                    // covers both an exception and a file that deserializes to null.
                    if (mModel == null)
                    {
                        mModel = new MetricsModel();
                    }

                    foreach (var m in mModel.Metrics)
                    {
                        _performanceCountersMetrics.ThrottlingMetrics.Add(m.Name, new ValueMetrics(m));
                     }
                }
            }
        }

        /// <summary>
        /// Merges in three passes: it removes keys that are absent from the input, overwrites the
        /// keys that remain, then adds new ones. For example, if {A,B} is the current set and {B,C}
        /// is the input, A is removed, B is overwritten and C is added.
        /// </summary>
        public void ResourcesUpdateHosts(Dictionary<string, Resource> resources)
        {
            List<string> remove = _resourcesHosts
                .Where(r => !resources.ContainsKey(r.Key))
                .Select(r => r.Key).ToList();
            foreach (var a in remove)
            {
                _resourcesHosts.Remove(a);
            }

            List<string> current = _resourcesHosts
                .Select(f => f.Key).ToList();
            // Safe to index resources[a] here because the removal pass left only keys that exist
            // in the input.
            foreach (var a in current)
            {
                _resourcesHosts[a] = resources[a];
            }

            IEnumerable<KeyValuePair<string, Resource>> newones = resources
                .Where(f => !_resourcesHosts.ContainsKey(f.Key));
            foreach (var a in newones)
            {
                _resourcesHosts.Add(a.Key, a.Value);
            }
        }

        /// <summary>
        /// Each of these list setters stores the caller's list reference instead of a copy, so
        /// later changes the caller makes to that list show up in the next GetSource.
        /// </summary>
        public void ResourcesUpdateSendPorts(List<Resource> resources)
        {
            this._resourcesSendPorts = resources;
            _resourcesUpdateSendPortsDone = true;
        }

        public void ResourcesUpdateReceiveLocation(List<Resource> resources)
        {
            this._resourcesReceiveLocation = resources;
            _resourcesUpdateReceiveLocationsDone = true;
        }

        public void ResourcesUpdateSendPortGroup(List<Resource> resources)
        {
            this._resourcesSendPortGroup = resources;
            _resourcesUpdateSendPortGroupsDone = true;
        }

        public void ResourcesUpdateOrchestration(List<Resource> resources)
        {
            this._resourcesOrchestration = resources;
            _resourcesUpdateOrchestrationsDone = true;
        }

        public void ResourcesUpdateInstances(List<Resource> resources)
        {
            this._resourcesInstances = resources;
            _resourcesUpdateInstancesDone = true;
        }

        public void GroupUpdate(BizTalkGroup BizTalkGroup)
        {
        }

        /// <summary>
        /// Merges by integer key into the existing dictionary. Removals, additions and changes to
        /// ApplicationId or Name force a full update, while Description changes are copied
        /// silently.
        /// </summary>
        public void ApplicationsUpdate(Dictionary<int, Application> applications)
        {
            List<int> remove = _applications.Where(f => !applications.ContainsKey(f.Key)).Select( f => f.Key).ToList();
            foreach (int a in remove)
            {
                RequireFullUpdate();
                _applications.Remove(a);
            }

            List<int> current = _applications.Select(f => f.Key).ToList();
            // Removals ran first, so every remaining key also exists in the input and
            // applications[a] cannot throw KeyNotFoundException.
            foreach (int a in current)
            {
                if(_applications[a].ApplicationId != applications[a].ApplicationId)
                {
                    RequireFullUpdate();
                    _applications[a].ApplicationId = applications[a].ApplicationId;
                }
                if (_applications[a].Name != applications[a].Name)
                {
                    RequireFullUpdate();
                    this._applications[a].Name = applications[a].Name;
                }
                // Only the description differs here, so it is updated without calling
                // RequireFullUpdate and without making GetSource wait.
                if (_applications[a].Description != applications[a].Description)
                {
                    this._applications[a].Description = applications[a].Description;
                }
            }

            IEnumerable<KeyValuePair<int, Application>> newones = applications.Where(f => !_applications.ContainsKey(f.Key));
            foreach (var a in newones)
            {
                RequireFullUpdate();
                _applications.Add(a.Key, a.Value);
            }
        }

        public void ResourcesUpdateHealthCheck(List<Resource> resources)
        {
            _resourcesHealthCheck = resources;
            _resourcesUpdateHealthCheckDone = true;
        }

        public void ResourcesUpdateHealthCheckThrottling(List<Resource> resources)
        {
            _resourcesHealthCheckThrottling = resources;
            _resourcesUpdateHealthCheckThrottlingDone = true;
        }

        /// <summary>
        /// Appends five fixed tracking resources with Warning status and ApplicationId 0 to the
        /// list it is given, which changes the caller's list. Passing a list of 2 leaves 7 entries,
        /// and passing the same list twice adds the five again.
        /// </summary>
        public void ResourcesUpdateTracking(List<Resource> resources)
        {
            resources.Add(new Resource
            {
                ApplicationId = 0,
                Description = "",
                Name = "Send Ports",
                StatusCode = ResourceStatusCode.Warning,
                CategoryId = BizTalkCategories.Tracking
            });
            resources.Add(new Resource
            {
                ApplicationId = 0,
                Description = "",
                Name = "Send Ports Solicit/Response",
                StatusCode = ResourceStatusCode.Warning,
                CategoryId = BizTalkCategories.Tracking
            });

            resources.Add(new Resource
            {
                ApplicationId = 0,
                Description = "",
                Name = "Receive Ports",
                StatusCode = ResourceStatusCode.Warning,
                CategoryId = BizTalkCategories.Tracking
            });

            resources.Add(new Resource
            {
                ApplicationId = 0,
                Description = "",
                Name = "Receive Ports Request/Response",
                StatusCode = ResourceStatusCode.Warning,
                CategoryId = BizTalkCategories.Tracking
            });
            resources.Add(new Resource
            {
                ApplicationId = 0,
                Description = "",
                Name = "Orchestrations",
                StatusCode = ResourceStatusCode.Warning,
                CategoryId = BizTalkCategories.Tracking
            });
            _resourcesTracking = resources;
            _resourcesUpdateTrackingCheckDone = true;
        }

        /// <summary>
        /// Replaces the whole counters object, so the ThrottlingMetrics entries seeded by Init stay
        /// only on the object created in the constructor.
        /// </summary>
        public void PerformanceCountersUpdate(BizTalkPerformanceCounters counters)
        {
            _performanceCountersMetrics = counters;
            _performanceCounterUpdateDone = true;
        }

        public bool GetThrottlingState()
        {
            return this.IsThrottling;
        }

        public void ThrottlingStateUpdate(bool isThrottling)
        {
            IsThrottling = isThrottling;
        }

        /// <summary>
        /// Requires nine flags, including instances and pipeline tracking. The tracking flag is not
        /// checked.
        /// </summary>
        private bool IsFullyUpdated()
        {
            return (
                _resourcesUpdateReceiveLocationsDone &&
                _resourcesUpdateSendPortGroupsDone &&
                _resourcesUpdateOrchestrationsDone &&
                _resourcesUpdateInstancesDone &&
                _resourcesUpdateSendPortsDone &&
                _resourcesUpdateHealthCheckDone &&
                _resourcesUpdateHealthCheckThrottlingDone &&
                _performanceCounterUpdateDone &&
                _resourcesUpdatePipelineTrackingDone
                );
        }

        /// <summary>
        /// Clears eight flags and sets Updating. The health-check and tracking flags are left as
        /// they are, so those lists are not waited for again after an application change.
        /// </summary>
        private void RequireFullUpdate()
        {
            this.Updating = true;
            this._resourcesUpdateReceiveLocationsDone = false;
            this._resourcesUpdateSendPortGroupsDone = false;
            this._resourcesUpdateOrchestrationsDone = false;
            this._resourcesUpdateInstancesDone = false;
            this._resourcesUpdateSendPortsDone = false;
            this._performanceCounterUpdateDone = false;
            this._resourcesUpdateHealthCheckThrottlingDone = false;
            this._resourcesUpdatePipelineTrackingDone = false;
        }

        /// <summary>
        /// Reads the file from the directory of the process's main module, not the current working
        /// directory. A missing file throws, which CheckForChanges swallows.
        /// </summary>
        private static string ReadFromMetricsFile()
        {
            var path = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string strResult;
            using (var reader = new System.IO.StreamReader(System.IO.Path.Combine(path, "Metrics.json")))
            {
                strResult = reader.ReadToEnd();
                reader.Close();
            }

            return strResult;
        }

        private static void WriteToMetricsFile(string metrics)
        {
            var path = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            System.IO.File.WriteAllText(System.IO.Path.Combine(path, "Metrics.json"), metrics);
        }

        /// <summary>
        /// JObject.FromObject needs a value that serializes to a JSON object. The compact text then
        /// overwrites Metrics.json next to the executable.
        /// </summary>
        public static void WriteToMetricsFileJson<T> (T settingsModel)
        {
            var serialized = JObject.FromObject(settingsModel);
            WriteToMetricsFile(serialized.ToString(Formatting.None));
        }

        /// <summary>
        /// JsonConvert returns null for an empty file or the literal null, which is why
        /// CheckForChanges checks the result for null.
        /// </summary>
        private static T ReadFromMetricsFileJson<T>()
        {
            return JsonConvert.DeserializeObject<T>(ReadFromMetricsFile());
        }
    }
}
