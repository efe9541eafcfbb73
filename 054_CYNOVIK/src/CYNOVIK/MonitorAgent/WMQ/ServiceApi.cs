/*
 * Serves the IBM MQ monitoring agent as a single-instance WCF service, and each endpoint checks
 * IsAuthenticated before it touches the settings file. Source connects to each configured queue
 * manager in turn and reports the manager as a resource. For each named queue that is not
 * excluded, it then measures the depth, the share of the maximum depth and the age of the oldest
 * message against limits, folding the three results through Judge. The built source and the
 * configuration view are cached under two static keys. Saving or importing settings writes the
 * file and removes both entries, so the next request rebuilds them from the new file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.WMQ.Contracts;
using CYNOVIK.MonitorAgent.WMQ.Helpers;
using CYNOVIK.MonitorAgent.WMQ.Models;
using CYNOVIK.MonitorAgent.WMQ.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;

namespace CYNOVIK.MonitorAgent.WMQ
{
    /// <summary>
    /// The IBM MQ agent's web API: the queue managers and the queues their settings name (the agent
    /// opens queues by name and lists none), the messages of a queue, and the configuration,
    /// which holds each queue's limits.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceApi : ServiceApiBase, IWMQContract, IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// Cache key for the RemoteConfiguration built by GetCollectionConfiguration;
        /// SaveConfigToFile removes it so a newly saved file shows up on the next read.
        /// </summary>
        static string _configurationCacheKey = "configurationCacheKey";
        /// <summary>
        /// Cache key for the built Source; until SaveConfigToFile removes it or DefaultCacheTime
        /// runs out, Source returns the cached result without connecting to any queue manager.
        /// </summary>
        static string _sourceCacheKey = "sourceCacheKey";
        private IServiceSettings _settings;

        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = settings;
        }

        /// <summary>
        /// Copies only the environment and the debug flag; the queue managers are not held here but
        /// read again from the settings file on each request.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.Environment = settingsModel.Environment;
            settings.EnableDebugOutput = settingsModel.Debug;
        }

        public static List<Action> GetActions(string filter = "")
        {
            var actions = new List<Action>();

            // The List Messages action is offered only when the filter names the queue category,
            // so queue manager resources get no actions.
            if (Strings.Compare(filter, CategoriesHelper.QueueCategoryName, true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("8E2D6B41-3C7F-4A95-B1D0-5F9A2C4E7B63"),
                    Name = "ListMessages",
                    DisplayName = "List Messages",
                    Description = "List the messages of the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        new Field { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" },
                        new Field { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" },
                        new Field { Name = "applicationName", FieldType = FieldType.String, Description = "Name of the application" },
                        new Field { Name = "page", FieldType = FieldType.Integer, Description = "Page of messages" }
                    }
                });
            }

            return actions;
        }

        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated()) return Response_Unauthorized();

            var collection = new Collection { Version = _version, Items = new List<Item>() };
            foreach (var action in GetActions(filter))
            {
                collection.Items.Add(new Item { Data = action });
            }

            return Response_Ok_WithEtag(collection);
        }

        public Source Source()
        {
            LogDebug("Request for /Source", null);

            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }

            var cache = new Cache();
            var source = (Source)cache.Get(_sourceCacheKey);

            // On a cache miss the whole source is rebuilt from the settings file, connecting to
            // every queue manager one after another; a hit skips all MQ traffic.
            if (source == null)
            {
                var settings = LoadSettings(ReadFromSettingsFile());
                source = new Source { Extensions = SourceExtensions.None, Categories = CategoriesHelper.CreateCategories() };

                // Application ids are positional, counted from 1 in the file's order: the second
                // queue manager gets 2, so reordering managers in the settings changes their ids.
                var applicationId = 0;
                foreach (var queueManager in settings.QueueManagers)
                {
                    applicationId++;
                    source.Applications.Add(new Application { ApplicationId = applicationId, Name = queueManager.Name, Description = queueManager.Server });

                    using (var helper = new MQHelper())
                    {
                        try
                        {
                            Connect(helper, queueManager);
                        }
                        catch (Exception ex)
                        {
                            // A failed connection yields one Error resource for the manager with
                            // the exception text, and continue skips its queues; leaving the using
                            // block still disposes the helper.
                            LogError($"Could not connect to the queue manager '{queueManager.Name}'", ex);
                            source.Resources.Add(new Resource { ApplicationId = applicationId, CategoryId = CategoriesHelper.QueueManager, Name = queueManager.Name, StatusCode = ResourceStatusCode.Error, LogText = $"Could not connect to the queue manager '{queueManager.Manager}': '{ex.Message}'" });
                            continue;
                        }

                        // The manager's own resource reports only whether the connection
                        // succeeded; it is never judged against limits.
                        source.Resources.Add(new Resource { ApplicationId = applicationId, CategoryId = CategoriesHelper.QueueManager, Name = queueManager.Name, StatusCode = ResourceStatusCode.Ok, LogText = $"Connected to the queue manager '{queueManager.Manager}'" });

                        // Only queues named in SpecificQueues are checked, less those IsExcluded
                        // drops; other queues that exist on the manager are not reported.
                        foreach (var queue in queueManager.SpecificQueues.Where(q => !IsExcluded(queueManager, q.Name)))
                        {
                            source.Resources.Add(QueueResource(helper, queueManager, queue, applicationId));
                        }
                    }
                }

                // Cached even when some managers failed, so an Error stays visible until the entry
                // expires or a save removes it.
                cache.Add(_sourceCacheKey, source, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return Source_Ok_WithEtag(source);
        }

        private static void Connect(MQHelper helper, QueueManager queueManager)
        {
            // Credentials are passed only when AuthenticationEnabled is set; otherwise both go as
            // null even if the settings still hold them.
            helper.Connect(queueManager.Manager, null, false, false, false, queueManager.Port, queueManager.Channel, queueManager.Server,
                queueManager.AuthenticationEnabled ? queueManager.Username : null, queueManager.AuthenticationEnabled ? queueManager.Password : null);
        }

        private static bool IsExcluded(QueueManager queueManager, string queueName)
        {
            // The SYSTEM. prefix check is ordinal and therefore case-sensitive. A null
            // ExcludeFilters list counts as empty. A queue is excluded if any filter's pattern
            // matches anywhere in its name, because Regex.IsMatch is not anchored.
            return (queueManager.FilterSystemEnabled && queueName.StartsWith("SYSTEM.", StringComparison.Ordinal))
                || (queueManager.ExcludeFilters ?? new List<ExcludeFilter>()).Any(f => Regex.IsMatch(queueName, f.Filter));
        }

        /// <summary>
        /// The queue's limits, or its queue manager's where the queue's EvaluationType is None, as
        /// 036's queue evaluation judges: the depth as a count (Fixed), as a percentage of the queue's
        /// maximum depth (Percent) or both (ComesFirst), then the age of the oldest message against the
        /// time spans (a zero time span is not checked). The worst result stands.
        /// </summary>
        private Resource QueueResource(MQHelper helper, QueueManager queueManager, SpecificQueue queue, int applicationId)
        {
            var resource = new Resource { ApplicationId = applicationId, CategoryId = CategoriesHelper.Queue, Name = queue.Name, Description = queue.Description, StatusCode = ResourceStatusCode.Ok };
            // The fallback is all or nothing: when the queue's EvaluationType is None, every
            // limit, the time spans included, comes from the queue manager.
            QuotaTimeLimit limit = queue.EvaluationType == EvaluationType.None ? (QuotaTimeLimit)queueManager : queue;
            try
            {
                var depth = helper.QueueDepth(queue.Name);
                resource.LogText = $"Depth {depth}";
                // The comparisons are strict: with ErrorLimit 100, a depth of 100 stays below
                // Error and 101 reaches it.
                if (limit.EvaluationType == EvaluationType.Fixed || limit.EvaluationType == EvaluationType.ComesFirst)
                {
                    Judge(resource, depth > limit.ErrorLimit, depth > limit.WarningLimit, "{0} the queue depth is above the threshold of {1} message(s)", limit.ErrorLimit, limit.WarningLimit);
                }
                if (limit.EvaluationType == EvaluationType.Percent || limit.EvaluationType == EvaluationType.ComesFirst)
                {
                    // Integer division truncates. Depth 450 of maximum 5000 gives 45000/5000 = 9,
                    // so with WarningQuota 8 and ErrorQuota 10 the queue is Warning. Depth 49 of
                    // 5000 gives 0.
                    var percent = depth * 100 / helper.QueueMaximumDepth(queue.Name);
                    Judge(resource, percent > limit.ErrorQuota, percent > limit.WarningQuota, "{0} the queue depth is above the threshold of {1}% of its maximum depth", limit.ErrorQuota, limit.WarningQuota);
                }
                // An empty queue gives null here, which makes the age zero, so no time limit
                // fires.
                var oldest = helper.PeekMessage(queue.Name)?.PutDateTime;
                var age = DateTime.UtcNow - (oldest ?? DateTime.UtcNow);
                // Each span is tested on its own: with WarningTimeSpan 10 minutes and
                // ErrorTimeSpan zero, a message two hours old yields only Warning.
                Judge(resource, limit.ErrorTimeSpan > TimeSpan.Zero && age > limit.ErrorTimeSpan, limit.WarningTimeSpan > TimeSpan.Zero && age > limit.WarningTimeSpan,
                    "{0} the 1st message arrival on the queue is older than the threshold of {1}", limit.ErrorTimeSpan.ToReadableString(), limit.WarningTimeSpan.ToReadableString());
            }
            catch (Exception ex)
            {
                LogError($"Could not read the queue '{queue.Name}'", ex);
                // Any MQ failure while reading the queue marks just this resource Error, replacing
                // any status and text already judged; Source then carries on with the next queue.
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = ex.Message;
            }
            return resource;
        }

        /// <summary>
        /// Raises the resource to Error or Warning (the format takes the word and the threshold), never lowers it.
        /// </summary>
        private static void Judge(Resource resource, bool error, bool warning, string format, object errorThreshold, object warningThreshold)
        {
            // Error wins when both flags hold. LogText changes only when the status rises, so
            // among the three checks the first to reach the final status keeps its text. Fixed
            // giving Warning and then Percent giving Error leaves the percent text, but two
            // Warnings keep the fixed one.
            var status = error ? ResourceStatusCode.Error : warning ? ResourceStatusCode.Warning : ResourceStatusCode.Ok;
            if (status > resource.StatusCode)
            {
                resource.StatusCode = status;
                // The {0} slot receives the status itself and {1} the threshold that matched, e.g.
                // "Error the queue depth is above the threshold of 100 message(s)".
                resource.LogText = string.Format(format, status, error ? errorThreshold : warningThreshold);
            }
        }

        /// <summary>
        /// Every message of the queue, browsed in order and left on it, 25 a page from page 1.
        /// </summary>
        public ApiCollection ListMessages(string resourceName, string categoryName, string applicationName, int page)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // The queue manager is found by its settings name, which Source reported as the
                // application name. resourceName is opened as given, whether or not it is one of
                // the manager's SpecificQueues or excluded.
                var queueManager = LoadSettings(ReadFromSettingsFile()).QueueManagers.FirstOrDefault(q => Strings.Compare(q.Name, applicationName, true));
                if (queueManager == null)
                {
                    // Thrown rather than returned, so the catch turns it into the 500 response
                    // carrying this text.
                    throw new ArgumentException($"Could not find queue manager named '{applicationName}'.");
                }

                var collection = new Collection { Version = _version, Items = new List<Item>() };
                using (var helper = new MQHelper())
                {
                    Connect(helper, queueManager);
                    // All messages are browsed on every call and paged in memory, so Depth and the
                    // pagination total both come from this one browse.
                    var messages = helper.BrowseMessages(resourceName);
                    // A page of 0 or below is treated as 1. Page 3 skips 50 and takes messages 51
                    // to 75, and a page past the end yields no items.
                    page = Math.Max(page, 1);
                    collection.Pagination = new Pagination(messages.Count, page, 25);
                    foreach (var message in messages.Skip(25 * (page - 1)).Take(25))
                    {
                        collection.Items.Add(new Item { Data = new { Queue = resourceName, Depth = messages.Count, message.Format, message.PutDateTime, Body = message.ReadString(message.MessageLength) } });
                    }
                }

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Exception", $"Failed to list the messages of '{resourceName}'.\r\n{ex.Message}");
            }
        }

        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while reading settings", ex.Message);
            }
        }

        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // Deserializing first means malformed JSON throws here, before the running
                // settings or the file are touched, and comes back as a 500.
                var newSettings = LoadSettings(settings);
                UpdateServiceSettingsFromModel(ref _settings, newSettings);
                // Writing the file also clears both caches, so the response built next by
                // GetCollectionConfiguration rereads the file just written.
                SaveConfigToFile(newSettings);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Error while saving settings", ex.Message);
            }
        }

        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // Round-trips the file through SettingsModel, so the export holds only the model's
                // properties, serialized indented.
                var json = JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>());
                return Response_Ok_WithEtag(CreateCollection_SingleOk(json.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // Reuses SaveConfiguration for parsing, saving and cache clearing. Its failure
                // response, recognised by a non-null Collection.Error, is passed back unchanged.
                var result = SaveConfiguration(settings);
                if (result.Collection.Error != null) return result;

                var json = JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>());
                return Response_Ok_WithEtag(CreateCollection_SingleOk(json.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to import configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        private static void SaveConfigToFile(SettingsModel settingsModel)
        {
            WriteToSettingsFileJson(settingsModel);
            var cache = new Cache();
            cache.Remove(_configurationCacheKey);
            cache.Remove(_sourceCacheKey);
        }

        public static SettingsModel LoadSettings(string jsonSettings)
        {
            return JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
        }

        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();
            var settings = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (settings == null)
            {
                // The settings go out as compact JSON text together with the form schema, so the
                // client gets the values and their layout in one item.
                settings = new RemoteConfiguration
                {
                    Settings = JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>()).ToString(Formatting.None),
                    Schema = RemoteConfigJsonHelper.GetSchema()
                };
                // Uses the same DefaultCacheTime as the source cache, and SaveConfigToFile removes
                // both entries together.
                cache.Add(_configurationCacheKey, settings, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(settings);
        }
    }
}
