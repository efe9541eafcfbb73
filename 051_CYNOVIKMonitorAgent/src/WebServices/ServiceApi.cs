/*
 * Exposes the agent's source data and its editable configuration through the service API, and
 * every call checks authentication first. Configuration reads go through a cache entry keyed by a
 * GUID made for each instance. A save writes the new settings text to the settings file and
 * updates the environment when it changed. It then removes the cache entry, asks the web request
 * coordinator to run at once, and returns the configuration read back afresh.
 */
using System;
using System.Collections.Generic;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.WebServices.Models;
using CYNOVIK.MonitorAgent.WebServices.WorkerItems;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Models.Generic.AutoFields;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CYNOVIK.MonitorAgent.WebServices
{
    public partial class ServiceApi : ServiceApiBase, Libraries.Contracts.ServiceContracts.IMonitorAgentService
    {
        public ServiceApi(ref SourceManager sourceManager, string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings, ref WebRequestCoordinatorWorkerItem webRequestCoordinator)
            : base(version, ref apiConnection, currentUser, ref settings)
        {
            // The key is unique to this instance, so separate ServiceApi instances never share a
            // cached configuration entry.
            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceManager = sourceManager;
            _settings = settings;
            _webRequestCoordinator = webRequestCoordinator;
        }

        public Libraries.Contracts.DataContracts.Source Source()
        {
            if (!IsAuthenticated())
                return Source_Unauthorized();
            Libraries.Contracts.DataContracts.Source source = _sourceManager.GetSource();
            return Source_Ok_WithEtag(source);
        }

        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();
                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch
            {
                return Response_InternalServerError("500", "", "");
            }
        }
        
        /// <summary>
        /// The steps run in order, and any exception skips the rest and returns a 500 with the
        /// exception text. If writing the settings file fails, the environment, cache and
        /// coordinator are untouched; a failure after the write leaves the new file in place.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();
                SettingsModel settingsModel = LoadSettings(settings);
                WriteToSettingsFile(settingsModel.Settings);
                SaveToAppConfig(settingsModel);
                new Cache().Remove(_configurationCacheKey);
                _webRequestCoordinator.RunNow();
                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception e)
            {
                return Response_InternalServerError("500", "Error while saving settings", e.ToString());
            }
        }

        void SaveToAppConfig(SettingsModel settingsModel)
        {
            // The comparison is case-sensitive, so changing only the case of the environment name
            // still counts as a change. The app setting, the settings object and the source
            // manager are then all updated.
            if (string.Compare(_settings.Environment, settingsModel.Environment, ignoreCase: false) != 0)
            {
                SetAppSetting("Environment", settingsModel.Environment);
                _settings.Environment = settingsModel.Environment;
                _sourceManager.SetEnvironment(_settings.Environment);
            }
        }

        SettingsModel LoadSettings(string jsonSettings)
        {
            SettingsModel settingsModel = new SettingsModel();

            // Invalid JSON makes JToken.Parse throw, which SaveConfiguration turns into a 500.
            // Missing Environment or Settings tokens become null instead of throwing.
            JToken settings = JToken.Parse(jsonSettings);

            settingsModel.Environment = (string)settings.SelectToken("Environment");
            settingsModel.Settings = (string)settings.SelectToken("Settings");

            return settingsModel;
        }

        Collection GetCollectionConfiguration()
        {
            Cache cache = new Cache();
            RemoteConfiguration configuration = (RemoteConfiguration)cache.Get(_configurationCacheKey);
            // On a cache miss, the settings text is read from the file and serialized with the
            // current environment as compact JSON, alongside the schema. The entry is kept for
            // DefaultCacheTime.
            if (configuration == null)
            {
                configuration = new RemoteConfiguration();
                JObject obj = JObject.FromObject(new SettingsModel { Environment = _settings.Environment, Settings = ReadFromSettingsFile() });
                configuration.Settings = obj.ToString(Formatting.None);
                configuration.Schema = _schemaJson;
                cache.Add(_configurationCacheKey, configuration, CachePriority.Default, _settings.DefaultCacheTime);
            }

            // The response always holds exactly one item, whose data is the cached or freshly
            // built configuration.
            Collection collection = new Collection
            {
                Version = _version,
                Items = new List<Item>()
            };
            Item item = new Item();
            item.Data = configuration;
            collection.Items.Add(item);
            return collection;
        }
    }
}
