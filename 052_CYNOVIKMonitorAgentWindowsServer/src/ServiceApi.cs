/*
 * Serves the Windows Server agent's REST API from a single shared instance, because the service
 * behaviour is InstanceContextMode.Single. Most calls check authentication first. Actions and
 * lookups go through Run, which turns an ArgumentException into 404 and any other exception into
 * 500. After a successful action, Run removes the cached source, so the next Source call reads it
 * again from the SourceManager. Threshold and event-log-clear calls change the server objects held
 * in the settings and then write the whole model back to the settings file. SaveConfiguration
 * validates a new configuration, applies it, writes it and reloads the SourceManager.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.MonitorAgent.WindowsServer.Contracts;
using CYNOVIK.MonitorAgent.WindowsServer.Helpers;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Metrics;
using CYNOVIK.MonitorAgent.WindowsServer.WorkerItems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.Mustache.Fields;
using VALRITO.Models.Generic.Metrics.Interfaces;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;

namespace CYNOVIK.MonitorAgent.WindowsServer
{
    /// <summary>
    /// The agent's REST API: the source the workers collect, the actions on a server's services,
    /// scheduled tasks, event logs and network adapters, the thresholds and the configuration.
    /// The application name of a call is the server's Name.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceApi : CYNOVIK.Libraries.ServiceApi.ServiceApiBase, IWindowsServerContract
    {
        /// <summary>
        /// EventLog_List asks EventLogHelper for this many entries per page.
        /// </summary>
        private const int NumberOfEventLogItems = 10;

        private readonly SourceManager _sourceManager;
        private readonly ExtendedServiceSettings _settings;
        private readonly WindowsServerCoordinatorWorkerItem _coordinator;
        /// <summary>
        /// A fresh Guid makes the cache key unique to this instance. Because the service runs as a
        /// single instance, the key stays the same for the service's life. Run and
        /// SaveConfiguration remove the entry under this key to force a fresh read.
        /// </summary>
        private readonly string _cacheKeySource = Guid.NewGuid().ToString();

        public ServiceApi(ref SourceManager sourceManager, string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, ref WindowsServerCoordinatorWorkerItem coordinator)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            _sourceManager = sourceManager;
            _settings = (ExtendedServiceSettings)settings;
            _coordinator = coordinator;
        }

        #region Source, actions

        public Source Source()
        {
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }

            // The source is read from the SourceManager only when nothing is cached under the key.
            // That happens on the first call, after DefaultCacheTime has passed, or after the
            // entry was removed.
            var cache = new Cache();
            var source = (Source)cache.Get(_cacheKeySource);
            if (source == null)
            {
                source = _sourceManager.GetSource();
                cache.Add(_cacheKeySource, source, CachePriority.NotRemovable, _settings.DefaultCacheTime);
            }
            return Source_Ok_WithEtag(source);
        }

        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // Each action gets these three hidden fields, so a client sends back the resource,
            // category and application names that the action methods take as parameters.
            var fields = new List<Field>
            {
                new Field { Name = "resourceName", FieldType = FieldType.HIDDEN, Description = "Name of the resource" },
                new Field { Name = "categoryName", FieldType = FieldType.HIDDEN, Description = "Name of the category" },
                new Field { Name = "applicationName", FieldType = FieldType.HIDDEN, Description = "Name of the application" }
            };
            var actions = new List<Action>();
            // An empty filter returns the actions of all four categories. A filter naming one of
            // them returns only that category's actions. Any other filter returns an empty list.
            if (string.IsNullOrEmpty(filter) || filter == WindowsServerCategoryName.WindowsService) actions.AddRange(WindowsServicesHelper.GetActions(fields));
            if (string.IsNullOrEmpty(filter) || filter == WindowsServerCategoryName.WindowsScheduledTask) actions.AddRange(WindowsScheduledTaskHelper.GetActions(fields));
            if (string.IsNullOrEmpty(filter) || filter == WindowsServerCategoryName.EventLog) actions.AddRange(EventLogHelper.GetActions(fields));
            if (string.IsNullOrEmpty(filter) || filter == WindowsServerCategoryName.Network) actions.AddRange(NetworkHelper.GetActions(fields));

            var collection = new Collection { Version = _version, Items = actions.Select(a => new Item { Data = a }).ToList() };
            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// The server is matched by name with Strings.Compare. An unknown name throws
        /// ArgumentException, which Run answers with 404.
        /// </summary>
        private WindowsServerObject Server(string applicationName)
        {
            var server = _settings.WindowsServers.FirstOrDefault(s => Strings.Compare(s.Name, applicationName));
            if (server == null)
            {
                throw new ArgumentException(string.Format("Server '{0}' is not configured", applicationName));
            }
            return server;
        }

        /// <summary>Runs an action and answers its items, 404 for an unknown server, 500 for a failure.</summary>
        private ApiCollection Run(Func<IEnumerable<Item>> action)
        {
            // Authentication is checked before the action runs, so a refused call does no lookup
            // and makes no change.
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                // ToList runs the whole action inside the try block. Without it, an exception from
                // a lazily built sequence would escape the catch blocks.
                var items = action().ToList();
                // The cached source is dropped after every successful action, including read-only
                // ones such as Details or Metrics.
                new Cache().Remove(_cacheKeySource);
                return Response_Ok(new Collection { Version = _version, Items = items });
            }
            catch (ArgumentException ex)
            {
                // ArgumentException is what Server, EventLogOption, Metric and Metrics_Graph's
                // unknown-category case throw.
                return Response_NotFound("404", "Not found", ex.Message);
            }
            catch (Exception ex)
            {
                LogError("Action failed", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        /// <summary>
        /// The answer is the single item the helper writes to its out parameter.
        /// </summary>
        private IEnumerable<Item> Try(TryAction action, string resourceName, string applicationName)
        {
            Item item;
            // Server is evaluated before the helper is called, so an unknown server throws before
            // any action on the machine is attempted.
            action(resourceName, Server(applicationName), out item);
           
            return new List<Item> { item };
        }

        /// <summary>
        /// This signature matches the helpers ActionTryStart, ActionTryStop and ActionTryRestart.
        /// </summary>
        private delegate bool TryAction(string resourceName, WindowsServerObject windowsServer, out Item item);

        /// <summary>
        /// Wraps a text in one item whose data has a single Message property.
        /// </summary>
        private static IEnumerable<Item> Message(string message)
        {
            return new List<Item> { new Item { Data = new { Message = message } } };
        }

        #endregion

        #region Windows services

        public ApiCollection WindowsService_Start(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => Try(WindowsServicesHelper.ActionTryStart, resourceName, applicationName));
        }

        public ApiCollection WindowsService_Stop(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => Try(WindowsServicesHelper.ActionTryStop, resourceName, applicationName));
        }

        public ApiCollection WindowsService_Restart(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => Try(WindowsServicesHelper.ActionTryRestart, resourceName, applicationName));
        }

        public ApiCollection WindowsService_StartupType(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => WindowsServicesHelper.StartupType(resourceName, Server(applicationName)));
        }

        public ApiCollection WindowsService_UpdateStartupType(string resourceName, string categoryName, string applicationName, int startupType)
        {
            return Run(() =>
            {
                Item item;
                // The startup type arrives as an int and is passed to the helper unchanged.
                WindowsServicesHelper.ActionTryChangeStartupType(resourceName, Server(applicationName), startupType, out item);
               
                return new List<Item> { item };
            });
        }

        public ApiCollection WindowsService_Details(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => WindowsServicesHelper.ActionDetails(resourceName, Server(applicationName)));
        }

        #endregion

        #region Scheduled tasks, event logs, network

        public ApiCollection WindowsScheduledTask_Enable(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => { WindowsScheduledTaskHelper.EnableTask(Server(applicationName), resourceName); return Message(string.Format("Scheduled task '{0}' is enabled", resourceName)); });
        }

        public ApiCollection WindowsScheduledTask_Disable(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => { WindowsScheduledTaskHelper.DisableTask(Server(applicationName), resourceName); return Message(string.Format("Scheduled task '{0}' is disabled", resourceName)); });
        }

        public ApiCollection WindowsScheduledTask_Run(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => { WindowsScheduledTaskHelper.RunTask(Server(applicationName), resourceName); return Message(string.Format("Scheduled task '{0}' was started", resourceName)); });
        }

        /// <summary>
        /// The returned object is the one held in the live settings, so setting ClearDateTime on it
        /// changes the configuration in memory. An unknown event log name throws ArgumentException,
        /// which becomes 404.
        /// </summary>
        private Models.Settings.EventLogOptions EventLogOption(WindowsServerObject server, string resourceName)
        {
            var option = server.EventLogOptions.FirstOrDefault(e => Strings.Compare(e.Name, resourceName));
            if (option == null)
            {
                throw new ArgumentException(string.Format("Event log '{0}' is not configured", resourceName));
            }
            return option;
        }

        public ApiCollection EventLog_List(string resourceName, string categoryName, string applicationName, int page)
        {
            return Run(() =>
            {
                var server = Server(applicationName);
                // A page below 1 is raised to 1, so both 0 and -3 ask for the first page of ten
                // entries.
                return new List<Item> { new Item { Data = EventLogHelper.ActionList(server.Address, EventLogOption(server, resourceName), _settings.CultureInfo, page < 1 ? 1 : page, NumberOfEventLogItems) } };
            });
        }

        /// <summary>Clears the resource's current error state: only entries after now count.</summary>
        public ApiCollection EventLog_Clear(string resourceName, string categoryName, string applicationName)
        {
            return Run(() =>
            {
                // The clear time is stored as a round-trip ("o") string of local time. Writing the
                // model right away keeps it after a restart.
                EventLogOption(Server(applicationName), resourceName).ClearDateTime = DateTime.Now.ToString("o");
                WriteToSettingsFileJson(ToModel());
               
                return Message(string.Format("Event log '{0}' is cleared", resourceName));
            });
        }

        public ApiCollection Network_Details(string resourceName, string categoryName, string applicationName)
        {
            return Run(() => NetworkHelper.ActionDetails(resourceName, Server(applicationName)));
        }

        #endregion

        #region Thresholds

        public ApiCollection Edit(string resourceName, string categoryName, string applicationName)
        {
            return Run(() =>
            {
                var server = Server(applicationName);
                // The Memory category answers with the FreeMemory limit. Any other category
                // answers with the overall and per-core CPU limits.
                object limits = categoryName == WindowsServerCategoryName.Memory ? (object)server.FreeMemory : new { Overall = server.CpuUsageLimitOverall, Cores = server.CpuUsageLimitCores };
                return new List<Item> { new Item { Data = limits } };
            });
        }

        public ApiCollection SaveMemory(string resourceName, string categoryName, string applicationName, int evaluationType, int warningLimit, int errorLimit)
        {
            return Run(() =>
            {
                var server = Server(applicationName);
                // FreeMemory is replaced by a new FreeLimit, with the int cast to
                // FreeEvaluationType. With a percent type, a warning of 20 and an error of 10,
                // FreeLimitHelper rates 15% free memory as Warning and 10% as Error.
                server.FreeMemory = new Models.Settings.FreeLimit { EvaluationType = (Models.Settings.FreeEvaluationType)evaluationType, WarningLimit = warningLimit, ErrorLimit = errorLimit };
                WriteToSettingsFileJson(ToModel());
                return new List<Item> { new Item { Data = server.FreeMemory } };
            });
        }

        public ApiCollection SaveCpu(string resourceName, string categoryName, string applicationName, int warningLimitOverall, int errorLimitOverall, int durationOverall, int warningLimitCores, int errorLimitCores, int durationCores)
        {
            return Run(() =>
            {
                var server = Server(applicationName);
                // The CPU limit objects are changed in place rather than replaced, and then the
                // whole model is written to the file.
                server.CpuUsageLimitOverall.WarningLimit = warningLimitOverall;
                server.CpuUsageLimitOverall.ErrorLimit = errorLimitOverall;
                server.CpuUsageLimitOverall.Duration = durationOverall;
                server.CpuUsageLimitCores.WarningLimit = warningLimitCores;
                server.CpuUsageLimitCores.ErrorLimit = errorLimitCores;
                server.CpuUsageLimitCores.Duration = durationCores;
                WriteToSettingsFileJson(ToModel());
                return new List<Item> { new Item { Data = new { Overall = server.CpuUsageLimitOverall, Cores = server.CpuUsageLimitCores } } };
            });
        }

        #endregion

        #region Metrics, dynamic values

        /// <summary>The past hour, day and week of a metric as lists of samples.</summary>
        private static object MetricsData(string name, string categoryName, ValueMetrics metrics)
        {
            // Builds an anonymous object. LastUpdated keeps its member name as the property name.
            return new { Name = name, Category = categoryName, metrics.LastUpdated, PastHour = metrics.PastHour.GetData(), PastDay = metrics.PastDay.GetData(), PastWeek = metrics.PastWeek.GetData() };
        }

        /// <summary>Every metric of every server; the filter, when given, names one category.</summary>
        public ApiCollection Metrics(string filter)
        {
            return Run(() =>
            {
                var items = new List<Item>();
                // Each server always yields a Memory and a CPU Overall entry, followed by one
                // entry per core, disk, network and ping metric.
                foreach (var s in _settings.WindowsServers)
                {
                    var metrics = new List<object> { MetricsData("Memory", WindowsServerCategoryName.Memory, s.MemoryMetrics), MetricsData("CPU Overall", WindowsServerCategoryName.Cpu, s.CpuOverallMetrics) };
                    metrics.AddRange(s.CpuCoresMetrics.Select(m => MetricsData(m.Key, WindowsServerCategoryName.CpuCore, m.Value)));
                    metrics.AddRange(s.DisksMetrics.Select(m => MetricsData(m.Key, WindowsServerCategoryName.Disk, m.Value)));
                    metrics.AddRange(s.NetworksMetrics.Select(m => MetricsData(m.Key, WindowsServerCategoryName.Network, m.Value)));
                    metrics.AddRange(s.PingResponseTimesMetrics.Select(m => MetricsData(m.Key, WindowsServerCategoryName.Ping, m.Value)));
                    // The entries are anonymous objects typed as object, so their Category is read
                    // by reflection. A filter equal to the Disk category name keeps only the disk
                    // entries of every server.
                    items.AddRange(metrics.Where(m => string.IsNullOrEmpty(filter) || Strings.Compare((string)m.GetType().GetProperty("Category").GetValue(m), filter)).Select(m => new Item { Data = new { Application = s.Name, Metric = m } }));
                }
                return items;
            });
        }

        /// <summary>
        /// The past hour of a CPU, network or ping resource as a line graph; labels are the
        /// samples' minutes before now.
        /// </summary>
        public ApiCollection Metrics_Graph(string resourceName, string categoryName, string applicationName)
        {
            return Run(() =>
            {
                var server = Server(applicationName);
                var settings = _settings;
                var datasets = new List<ILineDataSet>();
                List<Models.Data.Interfaces.IStatistic> history;
                // The category chooses which metric's past hour is plotted. For Cpu, resourceName
                // is used only as the dataset label.
                switch (categoryName)
                {
                    case WindowsServerCategoryName.Cpu:
                        history = server.CpuOverallMetrics.PastHour.GetData();
                        datasets.Add(CpuHelper.ConvertToLineIntDataSet(ref settings, history, resourceName));
                        break;
                    case WindowsServerCategoryName.CpuCore:
                        history = Metric(server.CpuCoresMetrics, resourceName).PastHour.GetData();
                        datasets.Add(CpuHelper.ConvertToLineIntDataSet(ref settings, history, resourceName));
                        break;
                    case WindowsServerCategoryName.Network:
                        history = Metric(server.NetworksMetrics, resourceName).PastHour.GetData();
                        // A network graph gets two datasets, download and upload, drawn from the
                        // same history.
                        datasets.Add(NetworkHelper.ConvertDownloadToLineDoubleDataSet(ref settings, history, "Download"));
                        datasets.Add(NetworkHelper.ConvertUploadToLineDoubleDataSet(ref settings, history, "Upload"));
                        break;
                    case WindowsServerCategoryName.Ping:
                        // Ping metrics are keyed by address. The ping option named resourceName
                        // supplies that address, and resourceName itself is used when no option
                        // matches.
                        var address = server.PingOptions.Where(p => Strings.Compare(p.Name, resourceName)).Select(p => p.Address).FirstOrDefault() ?? resourceName;
                        history = Metric(server.PingResponseTimesMetrics, address).PastHour.GetData();
                        datasets.Add(PingHelper.ConvertToLineDoubleDataSet(ref settings, history, resourceName));
                        break;
                    default:
                        // Any other category is refused with ArgumentException, so Run answers
                        // 404.
                        throw new ArgumentException(string.Format("No graph for category '{0}'", categoryName));
                }
                var now = DateTime.UtcNow;
                // Each label is the number of minutes between the sample and UtcNow, rounded to
                // one decimal. A sample from 90 seconds ago gets 1.5. This expects LogDateTime to
                // be in UTC.
                var graph = new GraphLineResponse { Name = resourceName, Labels = history.Select(h => Math.Round((now - h.LogDateTime).TotalMinutes, 1)).ToList(), Datasets = datasets };
                return new List<Item> { new Item { Data = graph } };
            });
        }

        /// <summary>
        /// The dictionary is searched with Strings.Compare instead of the indexer. An unmatched
        /// name throws ArgumentException, which becomes 404.
        /// </summary>
        private static ValueMetrics Metric(Dictionary<string, ValueMetrics> metrics, string name)
        {
            var metric = metrics.Where(m => Strings.Compare(m.Key, name)).Select(m => m.Value).FirstOrDefault();
            if (metric == null)
            {
                throw new ArgumentException(string.Format("No metrics for '{0}'", name));
            }
            return metric;
        }

        /// <summary>
        /// Answers Not Implemented whatever the arguments.
        /// </summary>
        public ApiCollection DynamicValues(string resourceName, string categoryName, string applicationName)
        {
            return Response_NotImplemented();
        }

        public ApiCollection LoadDynamicValues(string dynamicValueActionJson)
        {
            return Response_NotImplemented();
        }

        #endregion

        #region Configuration

        /// <summary>
        /// The model is built from the live settings, but Version is read back from the settings
        /// file on every call, so writing it keeps the file's version.
        /// </summary>
        private SettingsModel ToModel()
        {
            return new SettingsModel { Environment = _settings.Environment, Debug = _settings.EnableDebugOutput, Version = ReadFromSettingsFileJson<SettingsModel>().Version, CultureInfo = _settings.CultureInfo, WindowsServers = _settings.WindowsServers };
        }

        private Collection ConfigurationCollection()
        {
            // Returns the file's settings as compact JSON, together with the schema the
            // configuration form is built from.
            var remoteConfiguration = new RemoteConfiguration
            {
                Settings = JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>()).ToString(Formatting.None),
                Schema = RemoteConfigJsonHelper.GetSchema()
            };
            return CreateCollection_SingleOk(remoteConfiguration);
        }

        public override ApiCollection Configuration()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                return Response_Ok_WithEtag(ConfigurationCollection());
            }
            catch (Exception e)
            {
                // Any failure while reading or serialising the file is answered with 500 and the
                // exception message.
                return Response_InternalServerError("500", "Error", e.Message);
            }
        }

        public override ApiCollection SaveConfiguration(string configuration)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            try
            {
                // The incoming JSON is first raised to the latest settings version by Core, and
                // only then validated.
                var settingsModel = Core.RefreshToLatestVersion(JsonConvert.DeserializeObject<SettingsModel>(configuration));
                // Each server missing a name or an address adds one error. A server missing both
                // reports only "Name is required".
                var errors = settingsModel.WindowsServers
                    .Where(s => string.IsNullOrWhiteSpace(s.Name) || string.IsNullOrWhiteSpace(s.Address))
                    .Select(s => new Error { Title = "Missing value", Message = string.IsNullOrWhiteSpace(s.Name) ? "Name is required" : "Address is required" }).ToList();
                if (string.IsNullOrWhiteSpace(settingsModel.Environment))
                {
                    errors.Add(new Error { Title = "Missing value", Message = "Environment is required" });
                }
                // With any error the call answers 400, and neither the settings nor the file are
                // changed.
                if (errors.Count > 0)
                {
                    return Response_BadRequest("", "Configuration error", "The configuration contains errors and was not saved, update the configuration and retry save operation.", errors);
                }

                // The order matters. The settings in memory are updated first, then the file is
                // written, the SourceManager reloads, and the cached source is dropped so the next
                // Source call reflects the new configuration.
                var settings = _settings;
                Core.UpdateServiceSettingsFromModel(ref settings, settingsModel);
                WriteToSettingsFileJson(settingsModel);
                _sourceManager.Reload();
                new Cache().Remove(_cacheKeySource);
                // The answer is the configuration read back from the file, not the model that was
                // posted.
                return Response_Ok(ConfigurationCollection());
            }
            catch (Exception e)
            {
                return Response_InternalServerError("500", "Error", e.Message);
            }
        }

        public ApiCollection ExportConfiguration()
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            // Exports the settings file's model as indented JSON.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>()).ToString(Formatting.Indented)));
        }

        public ApiCollection ImportConfiguration(string settings)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            // Import reuses SaveConfiguration, with its authentication, validation and writing. A
            // save that fails comes back exactly as SaveConfiguration answered it.
            var saved = SaveConfiguration(settings);
            if (saved.Collection.Error != null)
            {
                return saved;
            }
            // After a successful save, the file is read again and returned as indented JSON, as
            // Export returns it.
            return Response_Ok_WithEtag(CreateCollection_SingleOk(JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>()).ToString(Formatting.Indented)));
        }

        #endregion
    }
}
