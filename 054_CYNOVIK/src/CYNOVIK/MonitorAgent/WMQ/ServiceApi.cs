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
    /// opens queues by name and lists none), the first message of a queue, and the configuration,
    /// which holds each queue's limits.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ServiceApi : ServiceApiBase, IWMQContract, IMonitorAgentService, IBaseContract
    {
        static string _configurationCacheKey = "configurationCacheKey";
        static string _sourceCacheKey = "sourceCacheKey";
        private IServiceSettings _settings;

        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = settings;
        }

        public static void UpdateServiceSettingsFromModel(ref IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.Environment = settingsModel.Environment;
            settings.EnableDebugOutput = settingsModel.Debug;
        }

        public static List<Action> GetActions(string filter = "")
        {
            var actions = new List<Action>();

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

            if (source == null)
            {
                var settings = LoadSettings(ReadFromSettingsFile());
                source = new Source { Extensions = SourceExtensions.None, Categories = CategoriesHelper.CreateCategories() };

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
                            LogError($"Could not connect to the queue manager '{queueManager.Name}'", ex);
                            source.Resources.Add(new Resource { ApplicationId = applicationId, CategoryId = CategoriesHelper.QueueManager, Name = queueManager.Name, StatusCode = ResourceStatusCode.Error, LogText = $"Could not connect to the queue manager '{queueManager.Manager}': '{ex.Message}'" });
                            continue;
                        }

                        source.Resources.Add(new Resource { ApplicationId = applicationId, CategoryId = CategoriesHelper.QueueManager, Name = queueManager.Name, StatusCode = ResourceStatusCode.Ok, LogText = $"Connected to the queue manager '{queueManager.Manager}'" });

                        foreach (var queue in queueManager.SpecificQueues.Where(q => !IsExcluded(queueManager, q.Name)))
                        {
                            source.Resources.Add(QueueResource(helper, queue, applicationId));
                        }
                    }
                }

                cache.Add(_sourceCacheKey, source, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return Source_Ok_WithEtag(source);
        }

        private static void Connect(MQHelper helper, QueueManager queueManager)
        {
            helper.Connect(queueManager.Manager, null, false, false, false, queueManager.Port, queueManager.Channel, queueManager.Server,
                queueManager.AuthenticationEnabled ? queueManager.Username : null, queueManager.AuthenticationEnabled ? queueManager.Password : null);
        }

        private static bool IsExcluded(QueueManager queueManager, string queueName)
        {
            return (queueManager.FilterSystemEnabled && queueName.StartsWith("SYSTEM.", StringComparison.Ordinal))
                || (queueManager.ExcludeFilters ?? new List<ExcludeFilter>()).Any(f => Regex.IsMatch(queueName, f.Filter));
        }

        /// <summary>
        /// The depth against the queue's count limits. The helpers read neither a queue's maximum
        /// depth nor a message's put time, so percentages and time spans are not evaluated.
        /// </summary>
        private Resource QueueResource(MQHelper helper, SpecificQueue queue, int applicationId)
        {
            var resource = new Resource { ApplicationId = applicationId, CategoryId = CategoriesHelper.Queue, Name = queue.Name, Description = queue.Description };
            try
            {
                var depth = helper.QueueDepth(queue.Name);
                var counted = queue.EvaluationType == EvaluationType.Fixed || queue.EvaluationType == EvaluationType.ComesFirst;
                if (counted && depth > queue.ErrorLimit)
                {
                    resource.StatusCode = ResourceStatusCode.Error;
                }
                else if (counted && depth > queue.WarningLimit)
                {
                    resource.StatusCode = ResourceStatusCode.Warning;
                }
                else
                {
                    resource.StatusCode = ResourceStatusCode.Ok;
                }
                resource.LogText = $"Depth {depth} (warning above {queue.WarningLimit}, error above {queue.ErrorLimit})";
            }
            catch (Exception ex)
            {
                LogError($"Could not read the queue '{queue.Name}'", ex);
                resource.StatusCode = ResourceStatusCode.Error;
                resource.LogText = ex.Message;
            }
            return resource;
        }

        /// <summary>
        /// The helpers browse the first message only, so page 1 holds it and the queue's depth;
        /// later pages are empty.
        /// </summary>
        public ApiCollection ListMessages(string resourceName, string categoryName, string applicationName, int page)
        {
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);

            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                var queueManager = LoadSettings(ReadFromSettingsFile()).QueueManagers.FirstOrDefault(q => Strings.Compare(q.Name, applicationName, true));
                if (queueManager == null)
                {
                    throw new ArgumentException($"Could not find queue manager named '{applicationName}'.");
                }

                var collection = new Collection { Version = _version, Items = new List<Item>() };
                using (var helper = new MQHelper())
                {
                    Connect(helper, queueManager);
                    var depth = helper.QueueDepth(resourceName);
                    var message = page <= 1 ? helper.PeekMessage(resourceName) : null;
                    if (message != null)
                    {
                        // PeekMessage has read the body; it is read again from the start.
                        message.Seek(0);
                        collection.Items.Add(new Item { Data = new { Queue = resourceName, Depth = depth, message.Format, Body = message.ReadString(message.MessageLength) } });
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
                settings = new RemoteConfiguration
                {
                    Settings = JObject.FromObject(ReadFromSettingsFileJson<SettingsModel>()).ToString(Formatting.None),
                    Schema = RemoteConfigJsonHelper.GetSchema()
                };
                cache.Add(_configurationCacheKey, settings, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(settings);
        }
    }
}
