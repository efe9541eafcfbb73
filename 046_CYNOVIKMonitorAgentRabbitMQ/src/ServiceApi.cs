/*
 * Serves the RabbitMQ agent's web API from one shared WCF service instance: it reports the
 * brokers' nodes and queues as resources, offers an Edit action for queues, saves per-queue
 * thresholds, and reads or replaces the whole settings file. Each settings read goes through
 * LoadSettings, which fills missing lists and limits, so later code uses SpecificQueues and
 * QueueQuota without null checks. The built source and the configuration collection are cached
 * under two static keys. Each write through SaveConfigToFile removes both, so the next request
 * rebuilds them from the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.RabbitMQ.Contracts;
using CYNOVIK.MonitorAgent.RabbitMQ.Helpers;
using CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;

namespace CYNOVIK.MonitorAgent.RabbitMQ
{
    /// <summary>
    /// The RabbitMQ agent's web API: the brokers' nodes and queues with their status, a queue's
    /// thresholds (edit and save) and the configuration.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceApi : ServiceApiBase, IRabbitMQContract, IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// Both keys are removed together in SaveConfigToFile. Otherwise an entry lives for
        /// _settings.DefaultCacheTime.
        /// </summary>
        static string _configurationCacheKey = "configurationCacheKey";
        static string _sourceCacheKey = "sourceCacheKey";
        /// <summary>
        /// This is the settings object passed in by reference. Because the instance mode is Single,
        /// every call shares it, and SaveConfiguration writes Environment and debug output into it.
        /// </summary>
        private IServiceSettings _settings;

        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = settings;
        }

        /// <summary>
        /// Copies only Environment and Debug onto the running settings. Brokers and thresholds are
        /// not held here, because Source, Edit and SaveRabbitMQ read them from the file on each
        /// call.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.Environment = settingsModel.Environment;
            settings.EnableDebugOutput = settingsModel.Debug;
        }

        /// <summary>
        /// Only the queue category gets an action: the Edit GET, whose three fields match the
        /// parameters of Edit. Any other filter yields an empty list.
        /// </summary>
        public static List<Action> GetActions(string filter = "")
        {
            var actions = new List<Action>();

            if (Strings.Compare(filter, CategoriesHelper.QueueCategoryName, true))
            {
                actions.Add(new Action
                {
                    ActionId = new Guid("5B0F3C1E-7A52-4C38-9E43-2D4C6A1B8F10"),
                    Name = "Edit",
                    DisplayName = "Edit",
                    Description = "Edit settings of the Queue",
                    Method = "GET",
                    Fields = new List<Field>
                    {
                        new Field { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" },
                        new Field { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" },
                        new Field { Name = "applicationName", FieldType = FieldType.String, Description = "Name of the application" }
                    }
                });
            }

            return actions;
        }

        /// <summary>
        /// Wraps each action from GetActions as an item's data in a collection stamped with the API
        /// version.
        /// </summary>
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

            // On a cache hit the brokers are not contacted at all until the entry expires or a
            // save removes it.
            var cache = new Cache();
            var source = (Source)cache.Get(_sourceCacheKey);

            if (source == null)
            {
                var settings = LoadSettings(ReadFromSettingsFile());
                source = new Source { Extensions = SourceExtensions.None, Categories = CategoriesHelper.CreateCategories() };

                // Application ids follow the broker order in the file: the first broker gets 1,
                // the second 2, and so on, and a broker's resources carry the same id. Reordering
                // or removing brokers in the file therefore shifts the ids of the brokers after
                // it.
                var applicationId = 0;
                foreach (var broker in settings.Brokers)
                {
                    applicationId++;
                    source.Applications.Add(new Application { ApplicationId = applicationId, Name = broker.Name, Description = broker.APIUri });

                    try
                    {
                        // AddRange enumerates the Select at once, so the lambda reads this
                        // broker's applicationId before the loop moves on.
                        source.Resources.AddRange(RabbitMQHelper.GetNodes(broker).Select(n => RabbitMQHelper.ConvertNodeToResource(broker, n, applicationId)));
                        source.Resources.AddRange(RabbitMQHelper.ConvertQueuesToResources(broker, RabbitMQHelper.GetQueues(broker), applicationId));
                    }
                    catch (Exception ex)
                    {
                        // A broker that cannot be read still appears, as one Error resource in the
                        // Broker category carrying the exception text, and the loop goes on with
                        // the next broker. Resources already added for this broker before the
                        // failure stay in the list.
                        LogError($"Could not read the RabbitMQ broker '{broker.Name}'", ex);
                        source.Resources.Add(new Resource
                        {
                            ApplicationId = applicationId,
                            CategoryId = CategoriesHelper.Broker,
                            Name = broker.Name,
                            StatusCode = ResourceStatusCode.Error,
                            LogText = $"Could not read the broker's management API '{broker.APIUri}', see the Monitor Agent diagnostic log for more information: '{ex.Message}'"
                        });
                    }
                }

                // The source is cached even when some brokers failed, so their error resources are
                // reported until the entry expires or settings are saved.
                cache.Add(_sourceCacheKey, source, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return Source_Ok_WithEtag(source);
        }

        public ApiCollection Edit(string resourceName, string categoryName, string applicationName)
        {
            // Decodes the three URL parameters in place before they are compared with names from
            // the file.
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // Only queues have editable thresholds. Any other category returns an error
                // response without reading the file.
                if (!Strings.Compare(categoryName, CategoriesHelper.QueueCategoryName, true))
                {
                    return Response_InternalServerError("400", "Bad Category",
                        $"The Category '{categoryName}'. Did not match any of the Categories that have implemented Edit thresholds");
                }

                var broker = GetBroker(LoadSettings(ReadFromSettingsFile()), applicationName);
                // Queue names are matched case-sensitively here, while GetBroker matches broker
                // names through Strings.Compare with true.
                var specificQueue = broker.SpecificQueues.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);
                // The cast gives both operands of ?? the type QuotaTimeLimit. When the queue has
                // no entry of its own, the broker's QueueQuota is shown, which
                // RefreshToLatestVersion guarantees is not null.
                QuotaTimeLimit timeLimit = (QuotaTimeLimit)specificQueue ?? broker.QueueQuota;

                var collection = new Collection { Items = new List<Item>() };
                // useDefault tells the form whether the values come from the broker default.
                // evaluationType is sent as an int so it matches the keys of the MQStaticValues
                // option lists.
                collection.Items.Add(new Item
                {
                    Data = new
                    {
                        useDefault = specificQueue == null,
                        common = new { broker.Name, broker.APIUri },
                        individual = new
                        {
                            resourceName,
                            desc = specificQueue?.Description ?? string.Empty,
                            warningTimeSpan = timeLimit.WarningTimeSpan,
                            errorTimeSpan = timeLimit.ErrorTimeSpan,
                            warningLimit = timeLimit.WarningLimit,
                            errorLimit = timeLimit.ErrorLimit,
                            warningQuota = timeLimit.WarningQuota,
                            errorQuota = timeLimit.ErrorQuota,
                            evaluationType = (int)timeLimit.EvaluationType
                        }
                    }
                });
                // The form is an HTML resource embedded in this assembly and loaded by
                // GetTemplate.
                collection.Template = GetTemplate("RabbitMQEdit");

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Exception", $"Failed to Edit Queue settings for '{resourceName}'.\r\n{ex.Message}");
            }
        }

        /// <summary>
        /// Writes one queue's thresholds into its SpecificQueues entry, creating the entry on the
        /// first save, then writes the whole settings model back to the file.
        /// </summary>
        public ApiCollection SaveRabbitMQ(string resourceName, string categoryName, string applicationName, string description, EvaluationType evaluationType,
            string warningTimeSpan, string errorTimeSpan, int warningQuota, int errorQuota, int warningLimit, int errorLimit)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);
            // The description is decoded here because StandardUrlEncoded covers only the three
            // names. The time spans are decoded below, and only when they are not blank.
            description = UrlEncodedToString(description);

            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                if (!Strings.Compare(categoryName, CategoriesHelper.QueueCategoryName, true))
                {
                    return Response_InternalServerError("400", "Bad Category",
                        $"The Category '{categoryName}' did not match any of the Categories that have implemented Edit Queue Thresholds");
                }

                var settingsModel = LoadSettings(ReadFromSettingsFile());
                var broker = GetBroker(settingsModel, applicationName);

                var specificQueue = broker.SpecificQueues.FirstOrDefault(q => string.Compare(q.Name, resourceName, false) == 0);
                if (specificQueue == null)
                {
                    // A new entry is kept in name order. OrderBy returns a new list, so it is
                    // assigned back to the broker, and specificQueue still refers to the added
                    // instance.
                    specificQueue = new SpecificQueue { Name = resourceName };
                    broker.SpecificQueues.Add(specificQueue);
                    broker.SpecificQueues = broker.SpecificQueues.OrderBy(sq => sq.Name).ToList();
                }

                specificQueue.Description = description;
                specificQueue.EvaluationType = evaluationType;
                // A blank value stands for a zero span. Otherwise the decoded text must parse as a
                // TimeSpan: for example, "0.01:30:00" gives 1 hour 30 minutes. Text that does not
                // parse throws and is returned as the 500 response below.
                specificQueue.WarningTimeSpan = TimeSpan.Parse(string.IsNullOrWhiteSpace(warningTimeSpan) ? "0.00:00:00" : UrlEncodedToString(warningTimeSpan));
                specificQueue.ErrorTimeSpan = TimeSpan.Parse(string.IsNullOrWhiteSpace(errorTimeSpan) ? "0.00:00:00" : UrlEncodedToString(errorTimeSpan));
                specificQueue.WarningQuota = warningQuota;
                specificQueue.ErrorQuota = errorQuota;
                specificQueue.WarningLimit = warningLimit;
                specificQueue.ErrorLimit = errorLimit;

                // Saving removes both cached entries, so the next Source call re-reads the file
                // with the new thresholds.
                SaveConfigToFile(settingsModel);

                var collection = new Collection { Items = new List<Item>() };
                collection.Items.Add(new Item { Data = new ExecutedActionMessage { StatusOk = true } });
                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Exception", $"Failed to save '{categoryName}' configuration '{resourceName}'.\r\n{ex.Message}");
            }
        }

        /// <summary>
        /// Broker names are matched through Strings.Compare with true. A name with no match throws,
        /// and the callers turn that into a 500 response.
        /// </summary>
        private static QueueManager GetBroker(SettingsModel settingsModel, string applicationName)
        {
            var broker = settingsModel.Brokers.FirstOrDefault(b => Strings.Compare(b.Name, applicationName, true));
            if (broker == null)
            {
                throw new ArgumentException($"Could not find broker named '{applicationName}'.");
            }

            return broker;
        }

        private static Template GetTemplate(string name)
        {
            return EmbeddedResources.GetTemplate($"IM.MonitorAgent.RabbitMQ.Templates.{name}.html", Assembly.GetAssembly(typeof(ServiceApi)));
        }

        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                // The configuration collection may come from the cache built in
                // GetCollectionConfiguration.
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

                // Parsing comes first, so JSON that does not deserialize throws before the running
                // settings or the file change.
                var newSettings = LoadSettings(settings);
                UpdateServiceSettingsFromModel(ref _settings, newSettings);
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

                // Reads the file as stored, without RefreshToLatestVersion, and returns it
                // indented.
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

                // If SaveConfiguration returned an error collection, that response is passed on
                // unchanged. Otherwise the saved file is read back and returned as in
                // ExportConfiguration.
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
            // The file is written before the cache entries are removed, so a rebuild that starts
            // after the removal reads the new content.
            WriteToSettingsFileJson(settingsModel);
            var cache = new Cache();
            cache.Remove(_configurationCacheKey);
            cache.Remove(_sourceCacheKey);
        }

        public static SettingsModel LoadSettings(string jsonSettings)
        {
            // RefreshToLatestVersion fills a missing version and each missing broker list and
            // limit, so callers can use SpecificQueues and QueueQuota directly.
            return Core.RefreshToLatestVersion(JsonConvert.DeserializeObject<SettingsModel>(jsonSettings));
        }

        /// <summary>
        /// Builds the configuration item from the upgraded settings file, serialized compactly,
        /// plus the form schema, and caches it under _configurationCacheKey until a save removes
        /// it.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();
            var settings = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (settings == null)
            {
                settings = new RemoteConfiguration
                {
                    Settings = JObject.FromObject(Core.RefreshToLatestVersion(ReadFromSettingsFileJson<SettingsModel>())).ToString(Formatting.None),
                    Schema = RemoteConfigJsonHelper.GetSchema()
                };
                cache.Add(_configurationCacheKey, settings, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(settings);
        }
    }
}
