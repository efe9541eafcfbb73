/*
 * Handles construction, the source and actions endpoints, and reading, saving, exporting and
 * importing the agent's configuration, which lives in a JSON settings file. Reads mask every
 * client secret with HIDDENCLIENTSECRET, and saves swap a masked secret back to the stored one
 * before the file is written. A save also copies subscriptions, environment and debug flag into
 * the live ExtendedServiceSettings used by the web-job handlers, then evicts the cached
 * configuration so the next read rebuilds it. Source and configuration results are cached under
 * per-instance keys for _settings.DefaultCacheTime.
 */
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.MonitorAgent.AzureAppServices.Helpers;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.MonitorAgent.AzureAppServices
{
    public partial class ServiceApi : IMonitorAgentService
    {
        /// <summary>
        /// The settings must be an ExtendedServiceSettings, or the cast throws. The same object is
        /// kept, so UpdateServiceSettingsFromModel changes it in place for this instance. New GUID
        /// cache keys keep this instance's cached entries apart from those of other instances.
        /// </summary>
        public ServiceApi(ref SourceManager sourceManager, string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            _settings = (ExtendedServiceSettings)settings;
            _sourceManager = sourceManager;

            _cacheKeyConfiguration = Guid.NewGuid().ToString();
            _cacheKeySource = Guid.NewGuid().ToString();
            _cacheKeyAzureSubscriptions = Guid.NewGuid().ToString();
        }

		/// <summary>
		/// Returns the cached source when present, and otherwise fetches it from the source manager
		/// and caches it as NotRemovable. A failure is logged and rethrown, so no error response is
		/// built here.
		/// </summary>
		public CYNOVIK.Libraries.Contracts.DataContracts.Source Source()
		{
            if (!base.IsAuthenticated())
            {
                return base.Source_Unauthorized();
            }

            var cache = new Cache();
            var source = (CYNOVIK.Libraries.Contracts.DataContracts.Source)cache.Get(_cacheKeySource);
            if (source == null)
            {
                try
                {
                    source = _sourceManager.GetSource();

                    cache.Add(_cacheKeySource, source, CachePriority.NotRemovable, _settings.DefaultCacheTime);
                }
                catch(Exception e) 
                {
                    base.LogError("Failed to return source", e);
                    throw e;
                }
            }
            return base.Source_Ok_WithEtag(source);
        }

        public override ApiCollection Actions(string filter = "")
        {
            // The filter is URL-decoded before matching because category names such as "Web Job -
            // Triggered" contain spaces. An unknown filter yields an empty collection.
            if (!string.IsNullOrEmpty(filter)) filter = PCLWebUtility.WebUtility.UrlDecode(filter);
            if (!base.IsAuthenticated())
            {
                return base.Response_Unauthorized();
            }

            var collection = new Collection();
            collection.Version = _version;
            collection.Items = new List<Item>();
            
            var actions = GetActions(filter);
            
            foreach (var action in actions)
            {
                var item = new Item();
                item.Data = action;
                collection.Items.Add(item);
            }

            return base.Response_Ok_WithEtag(collection);
        }

        public override ApiCollection Configuration()
        {
            try
            {
                if (!base.IsAuthenticated())
                {
                    return base.Response_Unauthorized();
                }

                return base.Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception e)
            {
                return base.Response_InternalServerError("500", "Error", e.Message);
            }
        }

        /// <summary>
        /// The steps run in this order: validate, restore masked secrets, update the live settings,
        /// write the file, then evict the cache. That order makes the configuration returned at the
        /// end get rebuilt from what was just saved. Validation rejects only blank secrets, so a
        /// masked secret passes it and is resolved in the loop below.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!base.IsAuthenticated())
                {
                    return base.Response_Unauthorized();
                }

                var settingsModel = LoadSettings(settings);

                List<Error> errors;
                if(!IsValideConfiguration(settingsModel, out errors))
                {
                    return base.Response_BadRequest("", "Configuration error", "The configuration contains errors and was not saved, update the configuration and retry save operation.", errors);
                }

                // Load existing settings in case some of the Client Secrets are missing
                var previousSettings = ReadFromSettingsFileJson<SettingsModel>();

                // Make sure each subscription has a Client Secret
                foreach (var subscription in settingsModel.Subscriptions)
                {
                    if (subscription.ClientSecret == HIDDENCLIENTSECRET)
                    {
                        // Try find the existing subscription with the same resource group and subscription id
                        var existingConfig = previousSettings.Subscriptions.FirstOrDefault(s => s.ResourceGroup == subscription.ResourceGroup && s.SubscriptionId == subscription.SubscriptionId);
                        if (existingConfig == null)
                        {
                            // Can not update - return error
                            errors = new List<Error>();
                            errors.Add(new Error()
                            {
                                Title = "Wrong Client Secret",
                                Message = string.Format("Client Secret must be set for SubscriptionId: {0}, Resource group: {1}", subscription.SubscriptionId, subscription.ResourceGroup)
                            });
                            return base.Response_BadRequest("", "Configuration error", "The configuration contains errors and was not saved, update the configuration and retry save operation.", errors);
                        }

                        // Use existing client secret
                        subscription.ClientSecret = existingConfig.ClientSecret;
                    }
                }


                // A local of the interface type is needed because a ref argument must match the
                // parameter type IServiceSettings exactly.
                IServiceSettings _settings1 = _settings;
                // The live settings change before the file is written, so if the write throws they
                // already hold the new values while the file keeps the old ones.
                UpdateServiceSettingsFromModel(ref _settings1, settingsModel);

                // Save settings to file
                WriteToSettingsFileJson(settingsModel);

                var cache = new Cache();
                // Dropping the cached entry makes GetCollectionConfiguration read the new file
                // instead of the old masked copy.
                cache.Remove(_cacheKeyConfiguration);

                return base.Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception e)
            {
                return base.Response_InternalServerError("500", "Error", e.Message);
            }
        }
        /// <summary>
        /// Collects one error per subscription whose secret is null, empty or whitespace. When
        /// nothing is found, errors is set to null, so a true result comes with null errors and
        /// false with a non-empty list.
        /// </summary>
        private bool IsValideConfiguration(SettingsModel settingsModel, out List<Error> errors)
        {
            errors = new List<Error>();

            //Check client secret in new subscriptions
            foreach (var subscription in settingsModel.Subscriptions)
            {
                if (string.IsNullOrWhiteSpace(subscription.ClientSecret))
                {
                    errors.Add(new Error(){
                        Title = "Missing Client Secret",
                        Message = string.Format("Client Secret must be set for SubscriptionId: {0}, Resource group: {1}", subscription.SubscriptionId, subscription.ResourceGroup)
                    });
                }
            }
            if (errors.Count == 0)
            {
                errors = null;
            }
            return errors == null;
        }

        /// <summary>
        /// Deserializes settings JSON and upgrades "1.0" models in memory by filling CultureInfo
        /// from the current culture and marking them "1.1". The upgrade is not written back here,
        /// and other versions pass through unchanged.
        /// </summary>
        public static SettingsModel LoadSettings(string jsonSettings)
        {
            var configurationModel = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
            if (string.Compare(configurationModel.Version, "1.0") == 0)
            {
                // Need to upgrade
                configurationModel.CultureInfo = System.Globalization.CultureInfo.CurrentCulture.Name;
                configurationModel.Version = "1.1";
            }
            return configurationModel;
        }

        /// <summary>
        /// Builds the remote configuration payload: the file's settings with all secrets masked and
        /// serialized compactly, plus the schema. The result is cached as NotRemovable for
        /// DefaultCacheTime, so file changes made outside SaveConfiguration show up only after the
        /// entry expires.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            var cache = new Cache();

            var remoteConfiguration = (RemoteConfiguration)cache.Get(_cacheKeyConfiguration);

            if (remoteConfiguration == null)
            {
                remoteConfiguration = new RemoteConfiguration();
                var configurationModel = ReadFromSettingsFileJson<SettingsModel>(); 
                
                configurationModel.Subscriptions.ForEach(s => s.ClientSecret = HIDDENCLIENTSECRET);
                var jObj = JObject.FromObject(configurationModel);
                remoteConfiguration.Settings = jObj.ToString(Formatting.None);
                remoteConfiguration.Schema = RemoteConfigSchemaJsonHelper.GetSchema();

                cache.Add(_cacheKeyConfiguration, remoteConfiguration, CachePriority.NotRemovable, _settings.DefaultCacheTime);
            }
            return CreateCollection_SingleOk(remoteConfiguration);
        }

        /// <summary>
        /// Returns the stored settings as indented JSON with secrets masked. It reads the file
        /// directly and does not use the configuration cache.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!base.IsAuthenticated())
                {
                    return base.Response_Unauthorized();
                }

                var settings = ReadFromSettingsFileJson<SettingsModel>();
                settings.Subscriptions.ForEach(s => s.ClientSecret = HIDDENCLIENTSECRET);
                var jObj = JObject.FromObject(settings);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(jObj.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                base.LogError("Failed to get export configuration", ex);
                return base.Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!base.IsAuthenticated())
                {
                    return base.Response_Unauthorized();
                }

                // A rejected or failed save is returned as it is; otherwise the file is re-read
                // so the caller sees what is actually stored.
                var saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                {
                    return saved;
                }

                // Reload to updates
                var configuration = ReadFromSettingsFileJson<SettingsModel>();
                // Secrets are masked again, as in ExportConfiguration, before the stored settings
                // are sent back.
                configuration.Subscriptions.ForEach(s => s.ClientSecret = HIDDENCLIENTSECRET);
                var jObj = JObject.FromObject(configuration);

                return base.Response_Ok_WithEtag(CreateCollection_SingleOk(jObj.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                base.LogError("Failed to get import configuration", ex);
                return base.Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        /// <summary>
        /// Copies subscriptions, environment and debug flag from a model into live settings, which
        /// must be ExtendedServiceSettings. The model's Subscriptions list is assigned by
        /// reference, not copied, and a null list becomes an empty one. Each subscription's
        /// triggered SpecificWebJobs list is made non-null so later code can iterate it.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref IServiceSettings _settings, SettingsModel settingsModel)
        {
            ((ExtendedServiceSettings)_settings).Subscriptions = settingsModel.Subscriptions;

            if (((ExtendedServiceSettings)_settings).Subscriptions == null)
            {
                ((ExtendedServiceSettings)_settings).Subscriptions = new List<Subscription>();
            }

            ((ExtendedServiceSettings)_settings).Environment = settingsModel.Environment;
            ((ExtendedServiceSettings)_settings).EnableDebugOutput = settingsModel.Debug;

            // Clean up some stuff
            foreach (var subscription in ((ExtendedServiceSettings)_settings).Subscriptions)
            {
                if (subscription.WebJobsTriggered.SpecificWebJobs == null)
                {
                    subscription.WebJobsTriggered.SpecificWebJobs = new List<WebJobTriggeredSettingsSpecific>();
                }
            }
        }
    }
}
