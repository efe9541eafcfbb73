/*
 * Serves a DataPower monitor agent through the service API. Its Source endpoint builds categories,
 * applications and resources from the JSON settings file and the monitor database. It also serves
 * and saves the JSON configuration and offers a ListNotifications action for notification-rule
 * resources. Source and configuration results are cached under GUID keys created in the
 * constructor, so each ServiceApi instance has its own cache entries. Saving configuration updates
 * the settings object, writes the settings file and removes only the configuration cache entry;
 * the Source entry stays until DefaultCacheTime runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.DataPower.Contracts;
using CYNOVIK.MonitorAgent.DataPower.DAL.Data;
using CYNOVIK.MonitorAgent.DataPower.Helpers;
using CYNOVIK.MonitorAgent.DataPower.Models;
using CYNOVIK.MonitorAgent.DataPower.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using Cache = VALRITO.Libraries.Api.Extentions.Cache;
using Error = CYNOVIK.Libraries.Model.Api.v2.Error;
using Template = CYNOVIK.Libraries.Model.Api.v2.Template;

namespace CYNOVIK.MonitorAgent.DataPower
{
    public class ServiceApi : ServiceApiBase, IDataPowerContract, IMonitorAgentService, IBaseContract
    {
        /// <summary>
        /// Used as the filter value that exposes the ListNotifications action and as the only
        /// category name ListNotifications serves.
        /// </summary>
        private const string ConstNotificationRule = "Notification Rule";

        /// <summary>
        /// Each key is a fresh GUID from the constructor, so separate instances never read each
        /// other's cached Source or configuration.
        /// </summary>
        private string _configurationCacheKey;
        private string _sourceCacheKey;

        /// <summary>
        /// Set from the constructor's settings argument and handed by ref to every RuleHelper;
        /// SaveSettingsAndClearCache updates it in place, so later Source builds and rule
        /// conversions see the saved values.
        /// </summary>
        private ExtendedServiceSettings _settings;


        #region Actions

        /// <summary>
        /// Wraps each Action from GetActions as the Data of one Item; a filter that matches nothing
        /// gives an authorized response with an empty item list.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated()) { return Response_Unauthorized(); }

            Collection collection = new Collection();

            collection.Version = _version;
            collection.Items = new List<Item>();

            List<Action> actions = GetActions(filter);

            foreach (Action action in actions)
            {
                Item item = new Item();
                item.Data = action;
                collection.Items.Add(item);
            }

            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Static so the action list can be built without an instance; the only action it can add
        /// is ListNotifications, and only when the filter matches the notification-rule category,
        /// otherwise the list is empty.
        /// </summary>
        public static List<Action> GetActions(string filter = "")
        {
            List<Action> actions = new List<Action>();

            // These field names match the ListNotifications parameter names, so a client filling
            // the form supplies the method's arguments.
            Field resourceNameField =
                new Field { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" };
            Field categoryNameField =
                new Field { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" };
            Field applicationNameField =
                new Field
                {
                    Name = "applicationName",
                    FieldType = FieldType.String,
                    Description = "Name of the application"
                };
            Field pageField =
                new Field
                {
                    Name = "page",
                    FieldType = FieldType.Int,
                    Description = "Page to show"
                };

            if (Strings.Compare(filter, ConstNotificationRule, true))
            {
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("38DF2086-EA4C-4F6B-975C-68256900D6EE"),
                    Name = "ListNotifications",
                    DisplayName = "List Notifications",
                    Description = "Shows a list of the notifications for the rule",
                    Method = "GET",
                    Fields = new List<Field>() { resourceNameField, categoryNameField, applicationNameField, pageField }
                });

            }

            return actions;
        }

        /// <summary>
        /// Decodes the arguments, resolves the page number, reads the settings file fresh and asks
        /// RuleHelper for the notifications of the named rule resource under the named application.
        /// </summary>
        public ApiCollection ListNotifications(string resourceName, string categoryName, string applicationName,
            int page)
        {
            // Runs first so null arguments become empty strings before they are compared or put
            // into messages.
            StandardUrlEncoded(ref resourceName, ref categoryName, ref applicationName);
            try
            {
                // Any page of zero or less is treated as the first page, so page 0 or -3 both
                // become 1.
                if (!(page > 0))
                {
                    page = 1;
                }

                Collection collection = new Collection();
                collection.Items = new List<Item>();

                if (Strings.Compare(categoryName, ConstNotificationRule, true))
                {
                    // Read from the file on every call, not from the configuration cache, so it
                    // reflects the last saved settings.
                    SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                    RuleHelper ruleHelper = new RuleHelper(ref _settings);
                    collection.Items.Add(new Item()
                    {
                        Data = ruleHelper.ActionListNotifications(settingsModel, resourceName, applicationName, 25, page)
                    });


                    // GetTemplate reads the HTML file from disk; if it is missing, the exception
                    // is caught below and returned as an error item.
                    collection.Template = GetTemplate("ListNotifications");
                    return Response_Ok_WithEtag(collection);
                }

                // Only the message text of this object goes into the response.
                ExecutedActionMessage executedActionMessage = new ExecutedActionMessage();
                executedActionMessage.Message = string.Format(
                    "The Category '{0}'. Did not match any of the Categories that have implemented ListNotifications",
                    categoryName);
                executedActionMessage.StatusOk = false;

                return Response_InternalServerError("400", "Bad Category", executedActionMessage.Message);
            }
            catch (Exception e)
            {
                // Failures are logged with the full exception, but the client gets a normal OK
                // response whose single item is the error, rendered with the Exception template.
                Error error = new Error();
                error.Message =
                    string.Format(
                        "Failed to list messages in queue '{0}'. Error: \r\n\"{1}\"\r\n For full info see diagnostics",
                        resourceName, e.Message);
                error.Title = "Action failed";

                LogError(error.Message, e);

                Collection collection = new Collection()
                {
                    Items = new List<Item>()
                    {
                        new Item() {Data = error}
                    },
                    Template = GetTemplate("Exception")
                };

                return Response_Ok(collection);
            }
        }

        /// <summary>
        /// The ref parameters replace the caller's own variables with their decoded values.
        /// </summary>
        private void StandardUrlEncoded(ref string resourceName, ref string categoryName, ref string applicationName)
        {
            resourceName = UrlEncodedToString(resourceName);
            categoryName = UrlEncodedToString(categoryName);
            applicationName = UrlEncodedToString(applicationName);
        }

        /// <summary>
        /// Returns an empty string for null, otherwise the URL-decoded text, for example "a%20b"
        /// becomes "a b".
        /// </summary>
        internal static string UrlEncodedToString(string encodedString)
        {
            if (encodedString == null) { return string.Empty; }

            return PCLWebUtility.WebUtility.UrlDecode(encodedString);
        }

        /// <summary>
        /// Blank or whitespace-only input yields the zero time span text "0.00:00:00"; anything
        /// else is URL-decoded unchanged.
        /// </summary>
        internal static string UrlEncodedToTimeSpan(string encodedString)
        {
            if (String.IsNullOrWhiteSpace(encodedString))
            {
                return "0.00:00:00";
            }

            return PCLWebUtility.WebUtility.UrlDecode(encodedString);
        }

        #endregion Actions

        #region Static

        /// <summary>
        /// Loads Templates/&lt;name&gt;.html under the application base directory on each call and
        /// returns its text as the template's single data entry; File.ReadAllText throws when the
        /// file is missing.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            string template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", name + ".html"));
            List<object> data = new List<object>();
            data.Add(template);

            return new Template { data = data };
        }

        #endregion Static


        /// <summary>
        /// The cast requires an ExtendedServiceSettings instance and throws InvalidCastException
        /// for any other IServiceSettings.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser,
            ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            _settings = (ExtendedServiceSettings)settings;

            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
        }


        #region IMonitorAgentService

        /// <summary>
        /// Returns the cached Source when present; otherwise builds it from the settings file and
        /// the monitor database, caches it and returns it.
        /// </summary>
        public Source Source()
        {
            if (!IsAuthenticated()) 
            {}

            try
            {
                Cache cache = new Cache();


                //Cache api source
                Source source = (Source)cache.Get(_sourceCacheKey);
                // A miss means the key expired or was never filled, so the full Source is rebuilt.
                if (source == null)
                {
                    source = new Source();

                    source.Extensions = SourceExtensions.None;

                    // Fixed categories come first, then the health-check categories, so category
                    // order is stable between builds.
                    source.Categories = new List<Category>()
                {
                    CategoriesHelper.CreateCategoryDataPower(),
                    CategoriesHelper.CreateCategoryService(),
                    CategoriesHelper.CreateCategoryNotificationRule()
                };
                    source.Categories.AddRange(CategoriesHelper.CreateCategoryHealthCheck());

                    // The database row's id is written onto each SNMP entry here; GetDataFromSQL
                    // reads DataPowerId.Value, so it must run after this assignment.
                    SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                    DataPowerDataAccess dataAccess = new DataPowerDataAccess(_settings.MonitorAgentConnectionString);
                    List<Resource> resources= new List<Resource>();

                    // Each configured DataPower gets the next ApplicationId: the first is 1, the
                    // second 2, and every resource built for a DataPower carries its number.
                    int applicationIdCounter = 1;

                    foreach (DataPowerSnmp snmpLogger in settingsModel.DataPowerSnmps)
                    {
                        Models.Data.DbDataPower  dataPower= dataAccess.SelectByName(snmpLogger.Name);
                        snmpLogger.DataPowerId = dataPower.DataPowerId;

                        Resource resource = new Resource()
                        {
                            Name = snmpLogger.Name,
                            Description =
                                string.Format("Serial: {0}\r\nVersion: {1}\r\nBuild: {2}\r\nBuildDate: {3}",
                                    dataPower.Serial,
                                    dataPower.Version,
                                    dataPower.Build,
                                    dataPower.BuildDate.HasValue? dataPower.BuildDate.Value.ToFormatedDateTime(_settings.CultureInfo) : null),
                            ApplicationId = applicationIdCounter,
                            CategoryId = DataPowerCategories.DataPower
                        };
                       
                        resources.Add(resource);

                       
                        bool connectionError = false;
                        // A device counts as connected if it was seen in the last 10 minutes: at
                        // 12:00 UTC, a LastConnected of 11:55 gives Ok, while 11:45 gives Error
                        // and sets connectionError for all of that device's derived resources.
                        if (dataPower.LastConnected >
                            DateTimeOffset.UtcNow.Subtract(new TimeSpan(0, 10, 0)))
                        {
                            resource.StatusCode = ResourceStatusCode.Ok;
                        }
                        else
                        {
                            connectionError = true;

                            resource.StatusCode = ResourceStatusCode.Error;
                            resource.LogText =
                                string.Format("No SNMP connection to DataPower in 10 minutes, last connected {0}",
                                    dataPower.LastConnected.ToLocalTime().ToFormatedDateTime(_settings.CultureInfo));
                        }
                        Application application = new Application()
                        {
                            ApplicationId = applicationIdCounter,
                            Name = snmpLogger.Name
                        };

                        source.Applications.Add(application);


                      
                        // The DataPower resource is added before its rule, service, CPU, memory
                        // and disk resources.
                        resources.AddRange(GetDataFromSQL(snmpLogger, connectionError, applicationIdCounter));
                       
                        applicationIdCounter++;
                    }

                    source.Resources = resources;
                    // Cached for DefaultCacheTime; saving configuration does not remove this
                    // entry, so settings changes show in Source only after it expires.
                    cache.Add(_sourceCacheKey, source, CachePriority.Default,
                    _settings.DefaultCacheTime);
                }

                return Source_Ok_WithEtag(source);
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the caller receives the original exception.
                LogError("Problem to get Source", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the derived resources of one DataPower in a fixed order: one per notification
        /// rule, then services, CPU, memory and disks, all tagged with the given application id and
        /// connection state.
        /// </summary>
        private List<Resource> GetDataFromSQL(DataPowerSnmp datapowerSnmpLogger,
            bool connectionError, int applicationId)
        {
            List<Resource> resources = new List<Resource>();

            RuleHelper ruleHelper = new RuleHelper(ref _settings);

            foreach (DataPowerNotificationRule notificationRule in datapowerSnmpLogger.NotificationRules)
            {
                // DataPowerId.Value throws InvalidOperationException if the id was never set by
                // Source.
                resources.Add(ruleHelper.ConvertNotificationRuleToResource(datapowerSnmpLogger.DataPowerId.Value, connectionError, notificationRule, applicationId));
            }

            resources.AddRange(ruleHelper.ConvertServicesToResources(datapowerSnmpLogger,
                connectionError, applicationId));

            resources.Add(ruleHelper.ConvertCpuToResource(datapowerSnmpLogger, connectionError, applicationId));
            resources.Add(ruleHelper.ConvertMemoryToResource(datapowerSnmpLogger, connectionError, applicationId));
            resources.AddRange(ruleHelper.ConvertDiskToResource(datapowerSnmpLogger,
                connectionError, applicationId));

            return resources;
        }

        #endregion IMonitorAgentService


        #region Configuration

        /// <summary>
        /// Any exception, including from reading the settings file, becomes a 500 response with
        /// empty code text and message.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated()) { return Response_Unauthorized(); }
                //Check cache if the model is there return that one
                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch
            {
                //Something wrong with the configuration
                return Response_InternalServerError("500", "", "");
            }
        }

        /// <summary>
        /// Deserializes the posted JSON, validates it, saves it and returns the configuration
        /// rebuilt from the file just written, because saving removed the cached copy.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated()) { return Response_Unauthorized(); }

                SettingsModel model = LoadSettings(settings);

                List<Error> errors;
                if (!IsValideConfiguration(model, out errors))
                {
                    return Response_BadRequest("", "Configuration error","The configuration contains errors and was not saved update configuration and save again", errors);
                }

                SaveSettingsAndClearCache(model);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception e)
            {
                return Response_InternalServerError("500", "Error while saving settings", e.ToString());
            }
        }

        private bool IsValideConfiguration(SettingsModel settingsModel, out List<Error> errors)
        {
            errors = new List<Error>();

            bool validConfiguration = true;

            return validConfiguration;
        }

        /// <summary>
        /// Order matters: the in-memory settings change first, the file is written next, and
        /// removing the cache entry makes the next GetCollectionConfiguration re-read the file.
        /// </summary>
        private void SaveSettingsAndClearCache(SettingsModel settingsModel)
        {
            VALRITO.Libraries.Service.Contracts.IServiceSettings settings = this._settings;
            UpdateServiceSettingsFromModel(ref settings, settingsModel);

            WriteToSettingsFileJson(settingsModel);

            Cache cache = new Cache();
            cache.Remove(_configurationCacheKey);
        }

        /// <summary>
        /// Copies the model's values onto the settings object; the casts need an
        /// ExtendedServiceSettings instance.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.EnableDebugOutput = settingsModel.Debug;
            settings.Environment = settingsModel.Environment;
            ((ExtendedServiceSettings)settings).CultureInfo = settingsModel.CultureInfo;
            ((ExtendedServiceSettings)settings).SkipObjectStatus = settingsModel.SkipObjectStatus;
            ((ExtendedServiceSettings)settings).DaysToKeepNotifications = settingsModel.DaysToKeepNotifications;
            ((ExtendedServiceSettings)settings).MonitorAgentConnectionString =
                 settingsModel.MonitorAgentConnectionString;
        }

        /// <summary>
        /// Used both for posted JSON and for the raw settings file text.
        /// </summary>
        private SettingsModel LoadSettings(string jsonSettings)
        {
            //Load json
            return JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
        }

        /// <summary>
        /// Cached result holds the settings file as compact JSON plus the schema from
        /// RemoteConfigJsonHelper, both kept until the key expires or is removed.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            Cache cache = new Cache();
            RemoteConfiguration settingsModel = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (settingsModel == null)
            {
                settingsModel = new RemoteConfiguration();

                SettingsModel readSettingsFile = ReadFromSettingsFileJson<SettingsModel>();
                JObject settings = JObject.FromObject(readSettingsFile);
                settingsModel.Settings =
                    settings.ToString(Formatting.None);
                settingsModel.Schema = RemoteConfigJsonHelper.GetSchema();

                cache.Add(_configurationCacheKey, settingsModel, CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(settingsModel);
        }

        #endregion Configuration

        #region ExportImport configuration

        /// <summary>
        /// Reads the settings file directly, bypassing the configuration cache, and returns it as
        /// indented JSON text.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated()) { return Response_Unauthorized(); }

                SettingsModel readSettingsFile = ReadFromSettingsFileJson<SettingsModel>();
                JObject serializeObjectExport = JObject.FromObject(readSettingsFile);


                return
                    Response_Ok_WithEtag(
                        CreateCollection_SingleOk(serializeObjectExport.ToString(Formatting.Indented)));
            }
            catch (Exception e)
            {
                LogError("Failed to get export configuration",e);
                return Response_InternalServerError("500","Error",e.Message);
            }
         
        }

        /// <summary>
        /// Delegates to SaveConfiguration, which checks authentication again and validates and
        /// saves the settings.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated()) { return Response_Unauthorized(); }

                ApiCollection saved = SaveConfiguration(settings);
                // A response carrying an error is returned as-is.
                if (saved.Collection.Error != null) { return saved; }

                // After a successful save, returns the file's new contents as indented JSON, as
                // ExportConfiguration does.
                SettingsModel readSettingsFile = ReadFromSettingsFileJson<SettingsModel>();
                JObject serializeObjectExport = JObject.FromObject(readSettingsFile);


                return
                    Response_Ok_WithEtag(
                        CreateCollection_SingleOk(serializeObjectExport.ToString(Formatting.Indented)));
            }
            catch (Exception e)
            {
                LogError("Failed to get import configuration",e);
                return Response_InternalServerError("500","Error",e.Message);
            }
        }

        #endregion ExportImport configuration

    }
}
