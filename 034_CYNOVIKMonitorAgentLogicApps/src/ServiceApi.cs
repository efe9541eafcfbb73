/*
 * Serves the API for monitoring Logic Apps, where each request handler checks authentication first
 * and answers with a collection wrapped in an Ok, BadRequest, Unauthorized or InternalServerError
 * response from the base class. The source and the configuration are read once and cached under
 * keys made per instance. Saving or importing configuration writes the settings file, updates the
 * shared in-memory settings and drops the cached configuration so the next read rebuilds it. The
 * Details, Enable and Disable handlers decode the application name and split it into three parts
 * to find the Logic App through the source manager, then pick the matching subscription settings;
 * Enable and Disable also build a per-request Logic Apps manager. Results are rendered with HTML
 * templates loaded from the assembly's embedded resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.MonitorAgent.LogicApps.Models;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.LogicApps.Contracts;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using CYNOVIK.MonitorAgent.LogicApps.Helpers;
using PCLWebUtility;
using Collection_Json = CYNOVIK.Libraries.Model.Api.v2;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;

namespace CYNOVIK.MonitorAgent.LogicApps
{
    /// <summary>
    /// One instance holds its own cache keys, a reference to the shared settings and the source
    /// manager it was built with.
    /// </summary>
    public class ServiceApi : ServiceApiBase, ILogicAppsContract
    {
        // Cache keys
        private string _cacheKeyConfiguration;
        /// <summary>
        /// Like the configuration key, this is a fresh GUID per instance, so entries stored by one
        /// ServiceApi are not looked up by another instance.
        /// </summary>
        private string _cacheKeySource;
        private string _cacheKeyAzureSubscriptions;

        /// <summary>
        /// Stored reference to the caller's source manager, used both for the cached Source and for
        /// resolving Logic Apps by the three application-name parts.
        /// </summary>
        private SourceManager _sourceManager;
        /// <summary>
        /// The constructor casts the passed settings, so this is the same object the caller holds;
        /// SaveConfiguration and ImportConfiguration change it in place, and every later handler
        /// reads those changes.
        /// </summary>
        private ExtendedServiceSettings _settings;

        // Constructor
        public ServiceApi(ref SourceManager sourceManager, string version, ref ApiConnection apiConnection, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings) : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            // Throws InvalidCastException when the settings object is not an
            // ExtendedServiceSettings; a reference cast keeps the same object, so changes made
            // here are visible through the caller's reference.
            _settings = (ExtendedServiceSettings)settings;
            _sourceManager = sourceManager;

            // GUID keys are unique per instance, which keeps this instance's cached configuration
            // and source apart from entries stored under any other key.
            _cacheKeyConfiguration = Guid.NewGuid().ToString();
            _cacheKeySource = Guid.NewGuid().ToString();
            _cacheKeyAzureSubscriptions = Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Returns the source, cached for DefaultCacheTime; unlike the configuration handlers, a
        /// failed fetch is logged and rethrown instead of being turned into a 500 response.
        /// </summary>
        public Source Source()
        {
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }
            else
            {
                Cache cache = new Cache();
                Source result = (Source)cache.Get(_cacheKeySource);

                // On a cache miss (the first call, or after expiry) the source is fetched and
                // stored; nothing is cached when GetSource throws, so the next call tries again.
                if (result == null)
                {
                    try
                    {
                        result = _sourceManager.GetSource();

                        cache.Add(_cacheKeySource, result, CachePriority.Default, _settings.DefaultCacheTime);
                    }
                    catch (Exception exception)
                    {
                        LogError("Failed to return source", exception);
                        throw exception;
                    }
                }

                return Source_Ok_WithEtag(result);
            }
        }


        /// <summary>
        /// An unknown or empty filter produces an empty collection rather than an error.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            // The filter arrives URL-encoded: for example "Logic%20App" decodes to "Logic App",
            // the only value GetActions matches.
            if (!string.IsNullOrEmpty(filter))
                filter = WebUtility.UrlDecode(filter);

            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            else
            {
                Collection_Json.Collection collection = new Collection_Json.Collection();
                collection.Version = _version;
                collection.Items = new List<Collection_Json.Item>();

                // Each action becomes the Data of its own item, in the order GetActions added
                // them.
                foreach (var action in GetActions(filter))
                {
                    var item = new Collection_Json.Item();
                    item.Data = action;
                    collection.Items.Add(item);
                }

                return Response_Ok_WithEtag(collection);
            }
        }


        /// <summary>
        /// Because the result comes from GetCollectionConfiguration, after the first call it is
        /// served from cache until it expires or a save removes the key; any exception becomes a
        /// 500 carrying the exception message.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();


                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception exception)
            {
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }

        /// <summary>
        /// The steps run in order: parse and upgrade the JSON, apply it to the in-memory settings,
        /// write the settings file, then drop the cached configuration. Invalid JSON or a failed
        /// write is caught and answered with a 500. If the write fails, the in-memory settings have
        /// already been changed.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                // Load settings
                SettingsModel settingsModel = LoadSettings(settings);
                        
                // Update service settings from settings-model
                UpdateServiceSettingsFromModel(ref _settings, settingsModel);
                _settings.EnableDebugOutput = settingsModel.Debug;
                _settings.Environment = settingsModel.Environment;

                // Update and save settings file
                WriteToSettingsFileJson(settingsModel);

                // Flush cache for configuration
                Cache cache = new Cache();
                // Without this removal, GetCollectionConfiguration would return the copy cached
                // before the save until DefaultCacheTime ran out, instead of rebuilding from the
                // file just written.
                cache.Remove(_cacheKeyConfiguration);
                
                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception exception)
            {
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }


        #region Configuration methods

        /// <summary>
        /// Loads settings from Json and convers to latest version of model.
        /// </summary>
        /// <param name="jsonSettings">The json settings from client.</param>
        /// <returns><c>SettingsModel</c></returns>
        public static SettingsModel LoadSettings(string jsonSettings)
        {
            // Json to model
            SettingsModel settingsModel = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);

            // Port version 1.0 to version 1.1
            if (string.Compare(settingsModel.Version, "1.0") == 0)
            {
                // Only a version of exactly "1.0" is upgraded, taking the name of the current
                // thread's culture. For example {"Version":"1.0"} leaves as version 1.1 with
                // CultureInfo set, while "1.1" or any other value passes through unchanged.
                settingsModel.CultureInfo = System.Globalization.CultureInfo.CurrentCulture.Name;
                settingsModel.Version = "1.1";
            }

            return settingsModel;
        }


        /// <summary>
        /// Return a collection of the current configuration.
        /// </summary>
        /// <returns>ApiCollection</returns>
        private Collection_Json.Collection GetCollectionConfiguration()
        {
            Cache cache = new Cache();
            RemoteConfiguration config = (RemoteConfiguration)cache.Get(_cacheKeyConfiguration);

            // If not is cache, read config and schema
            if (config == null)
            {
                // On a miss, the settings file is read and serialized as compact JSON, then paired
                // with the schema from the helper; the pair is cached under the per-instance key
                // that SaveConfiguration removes.
                config = new RemoteConfiguration();

                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                JObject json = JObject.FromObject(settingsModel);
                config.Settings = json.ToString(Formatting.None);

                config.Schema = RemoteConfigJsonHelper.GetSchema();

                cache.Add(_cacheKeyConfiguration, config, VALRITO.Libraries.Api.Extentions.CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(config);
        }

        #endregion

        #region Export/Import Configuration

        /// <summary>
        /// Reads the settings file at call time, not the cached configuration, and returns it as
        /// one indented JSON item; errors are logged and answered with a 500.
        /// </summary>
        public Collection_Json.ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.FromObject(settingsModel);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(json.ToString(Formatting.Indented)));
            }
            catch (Exception exception)
            {
                LogError("Failed to get export configuration", exception);
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }


        /// <summary>
        /// SaveConfiguration returns its own response and never throws; a failed save answers with
        /// that response. Otherwise the file is reread and applied again to the in-memory settings.
        /// </summary>
        public Collection_Json.ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                // Save settings
                var saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                    return saved;

                // Update service settings from settings-model
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                UpdateServiceSettingsFromModel(ref _settings, settingsModel);

                Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.FromObject(settingsModel);

                // The reply carries the reread settings as indented JSON, like
                // ExportConfiguration, and not the configuration-plus-schema collection that
                // SaveConfiguration returned.
                return Response_Ok_WithEtag(CreateCollection_SingleOk(json.ToString(Formatting.Indented)));
            }
            catch (Exception exception)
            {
                LogError("Failed to get import configuration", exception);
                return Response_InternalServerError("500", "Error", exception.Message, null);
            }
        }


        #endregion


        /// <summary>
        /// Update the <c>ExtendedServiceSettings</c> from a <c>SettingsModel</c>. 
        /// </summary>
        /// <param name="settings">The settings that should be updated.</param>
        /// <param name="settingsModel">The settings-model that contain the updated settings.</param>
        public static void UpdateServiceSettingsFromModel(ref ExtendedServiceSettings settings, SettingsModel settingsModel)
        {
            // Environment and the debug flag are copied as they are; the subscription list is
            // first set to the model's list and then rebuilt below.
            settings.Subscriptions = settingsModel.Subscriptions;
            settings.Environment = settingsModel.Environment;
            settings.EnableDebugOutput = settingsModel.Debug;

            // A null subscription list in the model leaves the settings with an empty list rather
            // than null, so the lookups in Details, Enable and Disable can still enumerate it.
            if (settingsModel.Subscriptions != null)
            {
                // Save settings, remove subscriptions that are not in the model anymore 
                settings.Subscriptions = settings.Subscriptions.Where(s => settingsModel.Subscriptions.Any(cs => cs.Name == s.Name && cs.SubscriptionId == s.SubscriptionId)).ToList();

                // Add / update
                foreach (SubscriptionSettings settingsModelAzureSubscription in settingsModel.Subscriptions)
                {
                    // SingleOrDefault throws InvalidOperationException when two entries share the
                    // same Name and SubscriptionId; reached through SaveConfiguration, that
                    // exception ends in its 500 response.
                    SubscriptionSettings subscriptionSettings = settings.Subscriptions.SingleOrDefault(s => settingsModelAzureSubscription.Name == s.Name && settingsModelAzureSubscription.SubscriptionId == s.SubscriptionId);

                    // Update
                    if (subscriptionSettings != null)
                    {
                        // Every field is copied onto the matched entry in place, so any code
                        // already holding that object sees the new credentials and resource
                        // groups.
                        subscriptionSettings.Name = settingsModelAzureSubscription.Name;
                        subscriptionSettings.SubscriptionId = settingsModelAzureSubscription.SubscriptionId;
                        subscriptionSettings.TenantId = settingsModelAzureSubscription.TenantId;
                        subscriptionSettings.ClientId = settingsModelAzureSubscription.ClientId;
                        subscriptionSettings.ClientSecret = settingsModelAzureSubscription.ClientSecret;
                        subscriptionSettings.Log = settingsModelAzureSubscription.Log;
                        subscriptionSettings.Monitor = settingsModelAzureSubscription.Monitor;
                        subscriptionSettings.ResourceGroups = settingsModelAzureSubscription.ResourceGroups;
                    }
                    // Add
                    else
                    {
                        settings.Subscriptions.Add(settingsModelAzureSubscription);
                    }
                }
            }
            else
            {
                settings.Subscriptions = new List<SubscriptionSettings>();
            }
        }


        #region Actions methods

        /// <summary>
        /// Return the actions belonging to the specified filter/host-type.
        /// </summary>
        /// <param name="filter">Platform id to filter on.</param>
        /// <returns></returns>
        public static List<Action> GetActions(string filter)
        {
            //
            // Common Actions            
            //
            Field fieldResourceName = new Field() { Name = "resourceName", FieldType = FieldType.Hidden, Description = "Name of the resource" };
            // The three hidden fields are shared by reference across all three actions, so
            // changing one Field object changes it in every action.
            Field fieldCategoryName = new Field() { Name = "categoryName", FieldType = FieldType.Hidden, Description = "Name of the category" };
            Field fieldApplicationName = new Field() { Name = "applicationName", FieldType = FieldType.Hidden, Description = "Name of the application" };

            List<Action> actions = new List<Action>();

            //
            // Actions for Logic App's
            //
            switch (filter)
            {
                // The match is exact and case-sensitive: only "Logic App" yields actions, and any
                // other filter, including an empty one, returns an empty list.
                case "Logic App":

                    // Enable
                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("82DDBF0B-76CE-445B-A1A5-0604248E7B7F"),
                        DisplayName = "Enable",
                        Name = "EnableLogicApp",
                        Description = "Enable the Logic App",
                        Method = "POST",
                        Fields = new List<Field>() {}
                    });
                    // Finds the action just added by its name to attach the fields, which depends
                    // on each action Name being unique in this list.
                    actions.Where(o => o.Name == "EnableLogicApp").FirstOrDefault().Fields.AddRange(new Field[] { fieldResourceName, fieldCategoryName, fieldApplicationName });


                    // Disable
                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("C1F9FFB9-AE8F-403F-AC53-47A79A0FD5A0"),
                        DisplayName = "Disable",
                        Name = "DisableLogicApp",
                        Description = "Disable the Logic App",
                        Method = "POST",
                        Fields = new List<Field>() { }
                    });
                    actions.Where(o => o.Name == "DisableLogicApp").FirstOrDefault().Fields.AddRange(new Field[] { fieldResourceName, fieldCategoryName, fieldApplicationName });


                    // Details
                    actions.Add(new Action()
                    {
                        ActionId = Guid.Parse("5B5164E2-03F6-4952-B079-31542627C5B9"),
                        DisplayName = "Details",
                        Name = "Details",
                        Description = "Display Logic Apps details.",
                        Method = "GET",
                        Fields = new List<Field>() { }
                    });
                    actions.Where(o => o.Name == "Details").FirstOrDefault().Fields.AddRange(new Field[] { fieldResourceName, fieldCategoryName, fieldApplicationName });

                    break;
            }

            return actions;
        }


        /// <summary>
        /// Finds the Logic App and its subscription settings the same way Enable and Disable do.
        /// The result is a details view model built from the Logic App, the matching subscription
        /// and a fresh read of the settings file, rendered with the LogicAppDetails template.
        /// </summary>
        public Collection_Json.ApiCollection Details(string resourceName, string categoryName, string applicationName)
        {
            var validationResult = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validationResult != null)
                return validationResult;


            var collection = new Collection_Json.Collection();
            collection.Items = new List<Item>();

            // Get Logic App
            applicationName = WebUtility.UrlDecode(applicationName);
            // Only the first three parts are used: "a/b/c/d" looks up with a, b and c, while "a/b"
            // is rejected just below.
            string[] applicationNameParams = applicationName.Split('/');
            if (applicationNameParams.Length < 3)
                return Response_BadRequest("-1", "Argument for 'applicationName' is invalid.", "The name of the application must contain at least three '/'-separated parts.", null);
            var logicApp = _sourceManager.GetLogicApp(applicationNameParams[0], applicationNameParams[1], applicationNameParams[2]);
            if (logicApp == null)
                return Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Logic Apps for the Azure subscription specified", null);


            // Get settings for this subscription
            SubscriptionSettings subscriptionSettings = _settings.Subscriptions.Where(s => s.SubscriptionId == logicApp.subscriptionId && s.TenantId == logicApp.tenantId && s.ResourceGroups.Any(rg => rg.Name.Compare(logicApp.resourceGroup, true))).FirstOrDefault();
            // The settings entry must match the Logic App's subscription id and tenant id and must
            // list its resource group; when several entries qualify, the first one is used.
            if (subscriptionSettings == null)
                return Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified", null);


            // Return model
            collection.Items.Add(new Item()
            {
                Data = new ViewModelDetails(logicApp, subscriptionSettings, ReadFromSettingsFileJson<SettingsModel>())
            });
            collection.Template = GetTemplate("LogicAppDetails");

            return Response_Ok(collection);
        }

        #endregion


        #region Helper methods


        /// <summary>
        /// Enable the Logic App
        /// </summary>
        /// <param name="resourceName"></param>
        /// <param name="categoryName"></param>
        /// <param name="applicationName"></param>.
        /// <returns></returns>
        public Collection_Json.ApiCollection EnableLogicApp(string resourceName, string categoryName, string applicationName)
        {          
            // Authentication and empty-argument checks run first; a non-null result is already the
            // error response to send back.
            var validationResult = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validationResult != null)
                return validationResult;


            Collection_Json.Collection collection = new Collection_Json.Collection();
            collection.Items = new List<Collection_Json.Item>();

            // Get Logic App
            resourceName = WebUtility.UrlDecode(resourceName);
            applicationName = WebUtility.UrlDecode(applicationName);
            string[] applicationNameParams = applicationName.Split('/');
            if (applicationNameParams.Length < 3)
                return Response_BadRequest("-1", "Argument for 'applicationName' is invalid.", "The name of the application must contain at least three '/'-separated parts.", null);
            var logicApp = _sourceManager.GetLogicApp(applicationNameParams[0], applicationNameParams[1], applicationNameParams[2]);
            if (logicApp == null)
                return Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Logic Apps for the Azure subscription specified", null);


            // Get settings for this subscription
            SubscriptionSettings subscriptionSettings = _settings.Subscriptions.Where(s => s.SubscriptionId == logicApp.subscriptionId && s.TenantId == logicApp.tenantId && s.ResourceGroups.Any(rg => rg.Name.Compare(logicApp.resourceGroup, true))).FirstOrDefault();
            if (subscriptionSettings == null)
                return Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified", null);


            // A new manager is built per request for the Logic App's resource group. The
            // subscription's connection manager is passed by ref to the field, so if the manager
            // replaces it, the replacement is kept in the shared subscription settings.
            LogicAppsManager logicAppsAzureResourceManager = new LogicAppsManager(ref subscriptionSettings.AzureConnectionManager, subscriptionSettings.SubscriptionId, logicApp.resourceGroup, subscriptionSettings.SubscriptionName);
            
            // Enable the Logic App
            Error error = new Error();
            // Both outcomes return an Ok response: success uses the Execute template, while a
            // false result puts an item titled Error into the Exception template, so callers tell
            // them apart by the item.
            if (logicAppsAzureResourceManager.EnableLogicApp(resourceName))
            {
                error.Title = "Success";
                error.Message = string.Format("The Logic App '{0}' is now enabled", resourceName);
                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Execute");
            }
            else
            {
                error.Title = "Error";
                error.Message = string.Format("Unknown error, please check Azure Portal for more information. Logic App '{0}' could not be enabled", resourceName);
                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Exception");
            }

            return Response_Ok(collection);
        }      
      

        /// <summary>
        /// Disable the Logic App
        /// </summary>
        /// <param name="resourceName"></param>
        /// <param name="categoryName"></param>
        /// <param name="applicationName"></param>.
        /// <returns></returns>
        public Collection_Json.ApiCollection DisableLogicApp(string resourceName, string categoryName, string applicationName)
        {          
            // Follows EnableLogicApp step by step and differs only in calling DisableLogicApp and
            // in its messages.
            var validationResult = ValidateArgsAndConnection(resourceName, categoryName, applicationName);
            if (validationResult != null)
                return validationResult;


            Collection_Json.Collection collection = new Collection_Json.Collection();
            collection.Items = new List<Collection_Json.Item>();

            // Get Logic App
            resourceName = WebUtility.UrlDecode(resourceName);
            applicationName = WebUtility.UrlDecode(applicationName);
            string[] applicationNameParams = applicationName.Split('/');
            if (applicationNameParams.Length < 3)
                return Response_BadRequest("-1", "Argument for 'applicationName' is invalid.", "The name of the application must contain at least three '/'-separated parts.", null);
            var logicApp = _sourceManager.GetLogicApp(applicationNameParams[0], applicationNameParams[1], applicationNameParams[2]);
            if (logicApp == null)
                return Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Logic Apps for the Azure subscription specified", null);

            // Get settings for this subscription
            SubscriptionSettings subscriptionSettings = _settings.Subscriptions.Where(s => s.SubscriptionId == logicApp.subscriptionId && s.TenantId == logicApp.tenantId && s.ResourceGroups.Any(rg => rg.Name.Compare(logicApp.resourceGroup, true))).FirstOrDefault();
            if (subscriptionSettings == null)
                return Response_BadRequest("1", "Input data incorrent", "The provided information does not match any of the Azure subscription specified", null);

            LogicAppsManager logicAppsAzureResourceManager = new LogicAppsManager(ref subscriptionSettings.AzureConnectionManager, subscriptionSettings.SubscriptionId, logicApp.resourceGroup, subscriptionSettings.SubscriptionName);

            // Disable the Logic App
            Error error = new Error();
            // A false result still returns Ok, with an Error-titled item shown through the
            // Exception template.
            if (logicAppsAzureResourceManager.DisableLogicApp(resourceName))
            {
                error.Title = "Success";
                error.Message = string.Format("The Logic App '{0}' is now disabled", resourceName);
                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Execute");
            }
            else
            {
                error.Title = "Error";
                error.Message = string.Format("Unknown error, please check Azure Portal for more information. Logic App '{0}' could not be disabled", resourceName);
                collection.Items.Add(new Item() { Data = error });
                collection.Template = GetTemplate("Exception");
            }

            return Response_Ok(collection);
        }


        /// <summary>
        /// Return an Collection+Json template from the embedded resources.
        /// </summary>
        /// <param name="name">Name of the template.</param>
        /// <returns>string</returns>
        private static Template GetTemplate(string name)
        {
            // The resource name is built from a fixed prefix and looked up in the assembly that
            // contains ServiceApi; for example, name "Execute" gives
            // IM.MonitorAgent.LogicApps.Templates.Execute.html.
            return EmbeddedResources.GetTemplate("IM.MonitorAgent.LogicApps.Templates." + name + ".html", Assembly.GetAssembly(typeof(ServiceApi)));
        }


        /// <summary>
        /// Returns null when every check passes, otherwise the response to send: Unauthorized
        /// first, then BadRequest for a missing resourceName, checked before applicationName.
        /// </summary>
        private ApiCollection ValidateArgsAndConnection(string resourceName, string categoryName, string applicationName)
        {
            if (!IsAuthenticated())
                return Response_Unauthorized();

            // Null becomes an empty string, so a missing argument fails the whitespace check
            // instead of throwing; decoding changes only these local copies and not the caller's
            // strings.
            applicationName = WebUtility.UrlDecode(applicationName ?? "");
            resourceName = WebUtility.UrlDecode(resourceName ?? "");
            // Validate arguments
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                return Response_BadRequest("-1", "Argument for 'resourceName' is missing.", "The name of the resource must be provided.", null);
            }
            // A value that decodes to blanks only, such as "%20", is rejected here as missing.
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                return Response_BadRequest("-1", "Argument for 'applicationName' is missing.", "The name of the application must be provided.", null);
            }

            return null;
        }
        #endregion
    }
}
