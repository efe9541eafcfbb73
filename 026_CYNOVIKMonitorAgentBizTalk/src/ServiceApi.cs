/*
 * Serves an authenticated API for a BizTalk monitoring agent. It returns a cached description of
 * the monitored source and reads, validates, saves, exports and imports the agent configuration.
 * It also lists available actions and runs start, stop, enlist, enable and disable actions on send
 * ports, send port groups, orchestrations, receive locations, host instances and pipeline
 * tracking. Cached entries are stored under GUID keys made per instance. Saving clears the
 * configuration entry, so the next read rebuilds it from the settings file. Each action validates
 * its arguments, logs a correlation ID and calls Execute or ExecuteFull, which wrap the outcome in
 * an ExecutedActionMessage and pick the "Execute" or "Exception" template.
 */
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Common.Windows.Services;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.Mustache;
using VALRITO.Models.Generic.Mustache.Actions;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using System;
using System.Collections.Generic;
using Microsoft.BizTalk.ExplorerOM;
using System.Diagnostics;
using System.Linq;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using PCLWebUtility;
using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;
using Microsoft.BizTalk.Operations;
using System.Data.SqlClient;
using VALRITO.Libraries.Common.RegEx;
using CYNOVIK.Libraries.ServiceApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using Newtonsoft.Json.Serialization;
using CYNOVIK.Libraries.ServiceApi;
using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
using System.Diagnostics.Eventing.Reader;
using CYNOVIK.MonitorAgent.BizTalk.Contracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;

namespace CYNOVIK.MonitorAgent.BizTalk
{
    public partial class ServiceApi : Libraries.ServiceApi.ServiceApiBase, EvsaVelTalkContract
    {
        /// <summary>
        /// Serializes the cache-miss path in Source so that only one thread at a time can call
        /// GetSource and add the result.
        /// </summary>
        object sourceLock = new object();
        /// <summary>
        /// Key of the cached RemoteConfiguration; it is a new GUID for each instance, so separate
        /// instances never read each other's entry.
        /// </summary>
        string _configurationCacheKey = null;
        /// <summary>
        /// Key of the cached Source; like the configuration key, it is unique to this instance.
        /// </summary>
        string _sourceCacheKey = null;
        private SourceManager _sourceManager = null;
        ExtendedServiceSettings _settings = null;

        public ServiceApi(ref SourceManager sourceManager, string version, ref CYNOVIK.Libraries.Model.Api.v2.ApiConnection apiConnection, string currentUser, ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(Core))
        {
            // The direct cast throws InvalidCastException unless the supplied settings are an
            // ExtendedServiceSettings. Because ExtendedServiceSettings is a class, _settings is
            // the same object the caller passed, so later updates made through it are visible to
            // the caller too.
            _settings = (ExtendedServiceSettings)settings;
            this._sourceManager = sourceManager;
            this._configurationCacheKey = Guid.NewGuid().ToString();
            this._sourceCacheKey = Guid.NewGuid().ToString();
        }

        #region Public methods

        /// <summary>
        /// Returns the Source object
        /// </summary>
        /// <returns>Source</returns>
        public Libraries.Contracts.DataContracts.Source Source()
        {
            // Authentication is checked before the cache is touched, so an unauthenticated caller
            // never triggers GetSource.
            if (!IsAuthenticated())
                return Source_Unauthorized();

            // The lookup below and the add inside the lock both use _sourceCacheKey, so they refer
            // to the same entry.
            VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();
            CYNOVIK.Libraries.Contracts.DataContracts.Source source = (CYNOVIK.Libraries.Contracts.DataContracts.Source)cache.Get(_sourceCacheKey);

            // Double-checked locking: the unlocked read is the fast path, and the repeated read
            // inside the lock lets threads that waited reuse the entry the first thread added
            // instead of calling GetSource again.
            if (source == null)
                lock (sourceLock)
                {
                    source = (CYNOVIK.Libraries.Contracts.DataContracts.Source)cache.Get(_sourceCacheKey);

                    if (source == null)
                    {
                        try
                        {
                            // The source stays cached for _settings.DefaultCacheTime, which
                            // UpdateServiceSettingsFromModel sets to 10.
                            source = _sourceManager.GetSource();
                            cache.Add(_sourceCacheKey, source, VALRITO.Libraries.Api.Extentions.CachePriority.Default, _settings.DefaultCacheTime);
                        }
                        catch (Exception exc)
                        {
                            // On failure nothing is cached and the exception is logged, then
                            // propagated to the caller, so the next call tries GetSource again.
                            LogError("Failed to return source", exc);
                            throw exc;
                        }
                    }
                }

            return Source_Ok_WithEtag(source);
        }

        /// <summary>
        /// Get BizTalk Service configuration.
        /// </summary>
        public override ApiCollection Configuration()
        {
            // Any exception, including one from reading the settings file, becomes a 500 response
            // carrying the exception message.
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                // The collection comes from the cached RemoteConfiguration when present, otherwise
                // it is rebuilt from the settings file.
                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception exc)
            {
                LogError("Failed to get configuration", exc);

                return Response_InternalServerError("500", "Error", exc.Message);
            }
        }

        /// <summary>
        /// Takes the configuration as a JSON string, validates it, persists it and answers with the
        /// freshly rebuilt configuration. Malformed JSON throws inside LoadSettings and ends up as
        /// a 500 response.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                SettingsModel settingsModel = LoadSettings(settings);

                List<Error> errors = null;

                // When validation fails nothing is written, and every collected error is returned
                // in the 400 response.
                if (!IsValideConfiguration(settingsModel, out errors))
                    return Response_BadRequest("", "Configuration error", "The configuration contains errors and was not saved update configuration and save again", errors);

                // The configuration cache entry is cleared here, so GetCollectionConfiguration
                // below rereads the file just written and the response shows the saved values.
                SaveSettingsAndClearCache(settingsModel);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception exc)
            {
                LogError("Failed to save configuration", exc);

                return Response_InternalServerError("500", "Error", exc.Message);
            }
        }

        /// <summary>
        /// Order matters: the in-memory settings are updated first, then the file is written, then
        /// the cache entry is removed. Removing the entry last means any rebuild reads the new
        /// file.
        /// </summary>
        private void SaveSettingsAndClearCache(SettingsModel settingsModel)
        {
            // A local of the interface type is needed because a ref argument must match the
            // parameter type exactly; it still refers to the same object as _settings.
            VALRITO.Libraries.Service.Contracts.IServiceSettings settings = _settings;

            UpdateServiceSettingsFromModel(ref settings, settingsModel);

            ServiceApiBase.WriteToSettingsFileJson(settingsModel);

            VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();
            cache.Remove(_configurationCacheKey);
        }

        /// <summary>
        /// Copies the model's values onto the settings object one by one. Every cast requires
        /// settings to be an ExtendedServiceSettings.
        /// </summary>
        public static void UpdateServiceSettingsFromModel(ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.EnableDebugOutput = settingsModel.Debug;
            settings.Environment = settingsModel.Environment;
            // The cache lifetime is always reset to 10, whatever the model contains; this value
            // governs how long Source and Configuration results stay cached.
            settings.DefaultCacheTime = (double)10;
            ((ExtendedServiceSettings)settings).HostLookupIPv4 = settingsModel.HostLookupIPv4;
            ((ExtendedServiceSettings)settings).SuspendedInstancesByService = settingsModel.SuspendedInstancesByService;
            ((ExtendedServiceSettings)settings).SuspendedMessagesBodyVisibility = settingsModel.SuspendedMessagesBodyVisibility;
            ((ExtendedServiceSettings)settings).PipelineWarnForMissingTracking = settingsModel.PipelineWarnForMissingTracking;
            ((ExtendedServiceSettings)settings).PipelineWarnForFullMissingTracking = settingsModel.PipelineWarnForFullMissingTracking;
            ((ExtendedServiceSettings)settings).SuspendedMessagesContextVisibility = settingsModel.SuspendedMessagesContextVisibility;
            ((ExtendedServiceSettings)settings).SuspendedInstancesThreshold = settingsModel.SuspendedInstancesThreshold;
            ((ExtendedServiceSettings)settings).ActiveInstancesThreshold = settingsModel.ActiveInstancesThreshold;
            ((ExtendedServiceSettings)settings).UseDetailedDescription = settingsModel.UseDetailedDescription;
            ((ExtendedServiceSettings)settings).ConnectionString = settingsModel.ConnectionString;
            ((ExtendedServiceSettings)settings).UseMonitorAgentDatabase = settingsModel.UseMonitorAgentDatabase;
            // A blank monitor-agent connection string turns UseMonitorAgentDatabase off and keeps
            // the previous connection string. For example, a model with UseMonitorAgentDatabase
            // true and "" yields false.
            if (string.IsNullOrWhiteSpace(settingsModel.MonitorAgentConnectionString))
                ((ExtendedServiceSettings)settings).UseMonitorAgentDatabase = false;
            else
                ((ExtendedServiceSettings)settings).MonitorAgentConnectionString = settingsModel.MonitorAgentConnectionString;
            ((ExtendedServiceSettings)settings).ApplicationFilters = settingsModel.ApplicationFilters;
            ((ExtendedServiceSettings)settings).ResourceFilters = settingsModel.ResourceFilters;
            ((ExtendedServiceSettings)settings).HealthCheckConfiguration = settingsModel.HealthCheckConfiguration;
        }

        /// <summary>
        /// Collects every problem rather than stopping at the first one, and returns false if any
        /// were found. For example, a malformed connection string plus one bad application filter
        /// yields two errors.
        /// </summary>
        private bool IsValideConfiguration(SettingsModel settingsModel, out List<Error> errors)
        {
            errors = new List<Error>();

            bool validConfiguration = true;

            try
            {
                // DbConnectionStringBuilder only parses the key/value syntax and opens no
                // connection, so a well-formed string pointing at an unreachable server still
                // passes.
                DbConnectionStringBuilder connectionStringBuilder = new DbConnectionStringBuilder();

                connectionStringBuilder.ConnectionString = settingsModel.ConnectionString;
            }
            catch (Exception e)
            {
                errors.Add(new Error { Code = "-1", Title = "Connection String", Message = String.Format("The Connection String to the BizTalk management database (BizTalkMgmtDb) is not valid '{0}'", e.Message) });

                validConfiguration = false;
            }

            // Each application filter must be a valid regular expression; a null filter list would
            // throw here and surface as a 500 from SaveConfiguration.
            foreach (BizTalkFilter filter in settingsModel.ApplicationFilters)
                if (!RegExValidator.IsRegExValid(filter.Filter))
                {
                    errors.Add(new Error { Code = "-1", Title = "Filter expression", Message = String.Format("BizTalk Application(s) filter '{0}' is not a valid regular expression", filter.Filter) });

                    validConfiguration = false;
                }

            // Resource filters are checked the same way, each producing its own error entry.
            foreach (BizTalkFilter filter in settingsModel.ResourceFilters)
                if (!RegExValidator.IsRegExValid(filter.Filter))
                {
                    errors.Add(new Error { Code = "-1", Title = "Filter expression", Message = String.Format("BizTalk Resource(s) filter '{0}' is not a valid regular expression", filter.Filter) });

                    validConfiguration = false;
                }

            return validConfiguration;
        }

        /// <summary>
        /// Deserializes the posted JSON into a SettingsModel; JSON syntax errors surface as
        /// exceptions to the caller.
        /// </summary>
        private SettingsModel LoadSettings(string jsonSettings)
        {
            return JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
        }

        /// <summary>
        /// Builds the RemoteConfiguration from the settings file and the schema on a cache miss,
        /// then caches it for DefaultCacheTime under this instance's key.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            //Try to get from cache
            VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();

            RemoteConfiguration remoteConfiguration = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (remoteConfiguration == null)
            {
                remoteConfiguration = new RemoteConfiguration();

                // Reads the file on disk rather than the in-memory _settings, so the response
                // reflects what was persisted.
                SettingsModel settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

                var jObject = JObject.FromObject(settingsModel);

                // Compact JSON is used here, whereas export and import return indented JSON.
                remoteConfiguration.Settings = jObject.ToString(Formatting.None);

                remoteConfiguration.Schema = RemoteConfigJsonHelper.GetSchema();

                cache.Add(_configurationCacheKey, remoteConfiguration, VALRITO.Libraries.Api.Extentions.CachePriority.Default, _settings.DefaultCacheTime);
            }

            return CreateCollection_SingleOk(remoteConfiguration);
        }

        /// <summary>
        /// Reads the settings file on every call without caching and returns it as indented JSON.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                SettingsModel settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

                var jObject = JObject.FromObject(settingsModel);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(jObject.ToString(Formatting.Indented)));
            }
            catch (Exception exc)
            {
                LogError("Failed to get export configuration", exc);

                return Response_InternalServerError("500", "Error", exc.Message);
            }
        }

        /// <summary>
        /// The call to SaveConfiguration below repeats the authentication check and does all
        /// validation, writing and cache clearing.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                    return Response_Unauthorized();

                // A configuration that SaveConfiguration refuses or fails to save is answered with
                // its error.
                ApiCollection saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                    return saved;

                // The file is read back after saving, so the import response has the same indented
                // shape as ExportConfiguration.
                SettingsModel settingsModel = ServiceApiBase.ReadFromSettingsFileJson<SettingsModel>();

                var jObject = JObject.FromObject(settingsModel);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(jObject.ToString(Formatting.Indented)));
            }
            catch (Exception exc)
            {
                LogError("Failed to get import configuration", exc);

                return Response_InternalServerError("500", "Error", exc.Message);
            }
        }

        /// <summary>
        /// Returns a collecetion of actions available for the resource.
        /// </summary>
        /// <param name="filter">Optional URL encoded filter</param>
        /// <returns>Collection of Actions</returns>
        public override ApiCollection Actions(string filter = "")
        {
            // The filter is URL-decoded only when it is non-empty, and it is passed with _settings
            // to GetActions.
            if (!IsAuthenticated())
                return Response_Unauthorized();

            if (!String.IsNullOrEmpty(filter))
                filter = WebUtility.UrlDecode(filter);

            return Response_Ok_WithEtag(CreateCollection_MultipleOk(GetActions(filter, _settings)));
        }

        /// <summary>
        /// Returns null when every check passes and an error response otherwise; each action
        /// continues only on null. The decoded names are used only for these checks.
        /// </summary>
        private ApiCollection ValidateArgsAndConnection(string resourceName, string categoryName, string applicationName)
        {
            resourceName = WebUtility.UrlDecode(resourceName);

            categoryName = WebUtility.UrlDecode(categoryName);

            // A null application name becomes "" so that the emptiness check below applies to it.
            applicationName = applicationName == null ? "" : WebUtility.UrlDecode(applicationName);

            if (String.IsNullOrEmpty(resourceName))
                return Response_BadRequest("-1", "Argument for 'resourceName' is missing.", "The name of the resource must be provided.");

            if (String.IsNullOrEmpty(categoryName))
                return Response_BadRequest("-1", "Argument for 'categoryName' is missing.", "The name of the category must be provided.");

            // Only the "Host Instance", "Pipeline" and "Tracking" categories may omit the
            // application. For example, "Orchestration" with an empty application gets a 400.
            if (String.IsNullOrEmpty(applicationName) && !String.IsNullOrEmpty(categoryName) && categoryName != "Host Instance" && categoryName != "Pipeline" && categoryName != "Tracking")
                return Response_BadRequest("-1", "Argument for 'applicationName' is missing.", "The name of the application must be provided.");

            // Authentication is checked after the arguments, so malformed arguments are answered
            // with 400 even for unauthenticated callers.
            if (!IsAuthenticated())
                return Response_Unauthorized();

            return null;
        }

        #region Actions

        /// <summary>
        /// Stops send ports and groups, unenlists orchestrations, and disables receive locations,
        /// host instances and pipeline tracking.
        /// </summary>
        public ApiCollection Stop(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            // This correlation ID ties this log line to the ones Execute writes for the same
            // request.
            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, Stop {resourceName} {categoryName} in Application {applicationName}");

            return Execute(resourceName, categoryName, applicationName, PortStatus.Stopped, OrchestrationStatus.Unenlisted, false, correlationId);
        }

        /// <summary>
        /// Starts send ports and groups and orchestrations, and enables receive locations, host
        /// instances and pipeline tracking.
        /// </summary>
        public ApiCollection Start(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, Start {resourceName} {categoryName} in Application {applicationName}");

            return Execute(resourceName, categoryName, applicationName, PortStatus.Started, OrchestrationStatus.Started, true, correlationId);
        }

        /// <summary>
        /// PortStatus.Bound is the send-port value that Execute reports as "unenlisted";
        /// orchestrations become Unenlisted.
        /// </summary>
        public ApiCollection Unenlist(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, Unenlist {resourceName} {categoryName} in Application {applicationName}");

            return Execute(resourceName, categoryName, applicationName, PortStatus.Bound, OrchestrationStatus.Unenlisted, false, correlationId);
        }

        /// <summary>
        /// Passes PortStatus.Stopped and OrchestrationStatus.Enlisted. Because isActionEnable is
        /// false, categories driven by that flag (receive locations, host instances, pipelines) get
        /// the same effect as Disable.
        /// </summary>
        public ApiCollection Enlist(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, Enlist {resourceName} {categoryName} in Application {applicationName}");

            return Execute(resourceName, categoryName, applicationName, PortStatus.Stopped, OrchestrationStatus.Enlisted, false, correlationId);
        }

        public ApiCollection Enable(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            // The null-coalescing keeps the log readable when no application was given for an
            // exempt category.
            this.LogInformation($@"CorrelationId: {correlationId}, Enable {resourceName} {categoryName} in Application {(applicationName ?? "")}");

            // Enable starts ports, enlists orchestrations, and enables
            // receive locations and host instances.
            return Execute(resourceName, categoryName, applicationName, PortStatus.Started, OrchestrationStatus.Enlisted, true, correlationId);
        }

        /// <summary>
        /// After validation, categoryName and applicationName are not used: the action always
        /// enables full pipeline tracking for resourceName.
        /// </summary>
        public ApiCollection EnableFull(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, EnableFull {resourceName} {categoryName} in Application {(applicationName ?? "")}");

            return ExecuteFull(resourceName, true, correlationId);
        }

        /// <summary>
        /// Uses exactly the same Execute arguments as Stop.
        /// </summary>
        public ApiCollection Disable(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, Disable {resourceName} {categoryName} in Application {(applicationName ?? "")}");

            return Execute(resourceName, categoryName, applicationName, PortStatus.Stopped, OrchestrationStatus.Unenlisted, false, correlationId);
        }

        /// <summary>
        /// Like EnableFull, this ignores the category and application and disables full pipeline
        /// tracking.
        /// </summary>
        public ApiCollection DisableFull(string resourceName, string categoryName, string applicationName)
        {
            ApiCollection response = ValidateArgsAndConnection(resourceName, categoryName, applicationName);

            if (response != null)
                return response;

            var correlationId = Guid.NewGuid();

            this.LogInformation($@"CorrelationId: {correlationId}, DisableFull {resourceName} {categoryName} in Application {(applicationName ?? "")}");

            return ExecuteFull(resourceName, false, correlationId);
        }

        /// <summary>
        /// Always acts on pipeline tracking with fullTracking true. The outcome travels in an
        /// ExecutedActionMessage inside a 200 response, and StatusOk and the template tell success
        /// from failure.
        /// </summary>
        private ApiCollection ExecuteFull(string resourceName, bool isActionEnable, Guid correlationId)
        {
            Stopwatch sw = new Stopwatch();

            sw.Start();

            ExecutedActionMessage status = new ExecutedActionMessage();

            Collection collection;

            try
            {
                bool changed = false;

                // SavePipelineTracking writes status.Message itself; the returned flag is not used
                // afterwards.
                changed = SavePipelineTracking(resourceName, isActionEnable, correlationId, status, true);

                status.StatusOk = true;
            }
            catch (Exception exc)
            {
                // An exception replaces any message already set with the failure text, and the
                // elapsed time is logged with it.
                status.Message = $"Action failed for resource '{resourceName}'.\r\n{exc.Message}";

                status.StatusOk = false;

                this.LogError($@"CorrelationId: {correlationId}, {status.Message}, Time to Execute {sw.Elapsed.TotalMilliseconds} ms", exc);
            }

            sw.Stop();

            collection = new Collection();

            collection.Items = new List<Item>();

            collection.Items.Add(new Item { Data = status });

            if (status.StatusOk)
                collection.Template = GetTemplate("Execute");
            else
                collection.Template = GetTemplate("Exception");

            // The response is Ok at the protocol level even when the action failed.
            return Response_Ok(collection);
        }

        /// <summary>
        /// Dispatches on categoryName. portStatus drives send ports and groups, orchestrationStatus
        /// drives orchestrations, and isActionEnable drives receive locations, host instances and
        /// pipelines.
        /// </summary>
        private ApiCollection Execute(string resourceName, string categoryName, string applicationName, PortStatus portStatus, OrchestrationStatus orchestrationStatus, bool isActionEnable, Guid correlationId)
        {
            Stopwatch sw = new Stopwatch();

            sw.Start();

            ExecutedActionMessage status = new ExecutedActionMessage();

            Collection collection;

            try
            {
                bool changed = false;

                // An unrecognized category matches the default case: nothing is done, no message
                // is set, and StatusOk is still true.
                switch (categoryName)
                {
                    case "Send Port":
                        // The false argument selects a single send port; the group case below
                        // passes true.
                        changed = SendPortExecute(resourceName, portStatus, false, correlationId);

                        // Bound is reported as "unenlisted". For example, unenlisting a port "SP1"
                        // that changed yields "Send port 'SP1' is now unenlisted."
                        if (changed)
                            if (portStatus == PortStatus.Bound)
                                status.Message = String.Format("Send port '{0}' is now unenlisted.", resourceName);
                            else
                                status.Message = String.Format("Send port '{0}' is now {1}.", resourceName, Enum.GetName(typeof(PortStatus), portStatus));
                        else
                            status.Message = String.Format("Operation was not performed. Send port '{0}' was already {1}.", resourceName, Enum.GetName(typeof(PortStatus), portStatus));
                        break;
                    case "Send Port Group":
                        changed = SendPortExecute(resourceName, portStatus, true, correlationId);

                        if (changed)
                            status.Message = String.Format("Send port group '{0}' is now {1}.", resourceName, Enum.GetName(typeof(PortStatus), portStatus));
                        else
                            status.Message = String.Format("Operation was not performed. Send port group '{0}' was already {1}.", resourceName, Enum.GetName(typeof(PortStatus), portStatus));
                        break;
                    case "Orchestration":
                        // Returns true only when the orchestration's status differed and was
                        // saved.
                        changed = OrchestrationExecute(resourceName, categoryName, applicationName, orchestrationStatus);

                        if (changed)
                            status.Message = String.Format("Orchestration '{0}' is now {1}.", resourceName, Enum.GetName(typeof(OrchestrationStatus), orchestrationStatus));
                        else
                            status.Message = String.Format("Operation was not performed. Orchestration '{0}' was already {1}.", resourceName, Enum.GetName(typeof(OrchestrationStatus), orchestrationStatus));
                        break;
                    case "Receive Location":
                        // The message text for a false result covers both an already-matching
                        // state and a failure reported by the receive-location code.
                        changed = ReceiveLocationsExecute(resourceName, categoryName, applicationName, isActionEnable);

                        if (changed)
                            status.Message = String.Format("Receive Location '{0}' is now {1}.", resourceName, isActionEnable ? "Enabled" : "Disabled");
                        else
                            status.Message = $"Operation was not performed. Receive Location '{resourceName}' was already {(isActionEnable ? "Enabled" : "Disabled")} OR a failure post action occured due to configuration mismatch, see event log on BizTalk server for additional details.";
                        
                        break;
                    case "Host Instance":
                        string serviceName = resourceName;
                        string hostName = string.Empty;
                        bool actionResult = false;

                        // Splits "service@machine" into the host instance and the target machine,
                        // for example "AppHost@SRV01" gives service "AppHost" on "SRV01". An '@'
                        // at index 0 or 1, or none at all, leaves the whole name as the service
                        // and the machine empty. Only the first two parts are used.
                        if (resourceName.IndexOf("@") > 1)
                        {
                            string[] nameParts = resourceName.Split('@');
                            serviceName = nameParts[0];
                            hostName = nameParts[1];
                        }

                        if (isActionEnable)
                        {
                            // Prefixing BTSSvc$ forms the Windows service name of the host
                            // instance.
                            actionResult = WindowsServices.Start($"BTSSvc${serviceName}", hostName);
                        }
                        else
                        {
                            actionResult = WindowsServices.Stop($"BTSSvc${serviceName}", hostName);
                        }

                        // A false result only changes the message; StatusOk is still set to true
                        // below.
                        if (actionResult)
                            status.Message = $"BizTalk Host Instance '{resourceName}' is now is now {(isActionEnable ? "Started" : "Stopped")}.";
                        else
                            status.Message = $"Failed to '{(isActionEnable ? "start" : "stop")}' BizTalk Host Instance {resourceName}.";

                        break;
                    case "Pipeline":
                        // fullTracking false selects the standard tracking variant; the helper
                        // sets status.Message.
                        changed = SavePipelineTracking(resourceName, isActionEnable, correlationId, status, false);
                        break;
                    default:
                        break;
                }

                status.StatusOk = true;

                // Success is logged at debug level with the elapsed milliseconds under the same
                // correlation ID.
                this.LogDebug($@"CorrelationId: {correlationId}, Time to Execute {sw.Elapsed.TotalMilliseconds} ms");
            }
            catch (Exception exc)
            {
                status.Message = $"Action failed for resource '{resourceName}'.\r\n{exc.Message}";

                status.StatusOk = false;

                this.LogError($@"CorrelationId: {correlationId}, {status.Message}, Time to Execute {sw.Elapsed.TotalMilliseconds} ms", exc);
            }

            sw.Stop();

            collection = new Collection();

            collection.Items = new List<Item>();

            collection.Items.Add(new Item { Data = status });

            // The template follows StatusOk, which only an exception sets to false.
            if (status.StatusOk)
                collection.Template = GetTemplate("Execute");
            else
                collection.Template = GetTemplate("Exception");

            return Response_Ok(collection);
        }

        /// <summary>
        /// The enableReceiveLocation flag chooses between enabling and disabling tracking. The
        /// method writes the outcome message into status and returns whether anything changed.
        /// </summary>
        private bool SavePipelineTracking(string resourceName, bool enableReceiveLocation, Guid correlationId, ExecutedActionMessage status, bool fullTracking)
        {
            bool changed;

            if (enableReceiveLocation)
                changed = PipelineHelper.EnableTracking(resourceName, correlationId, _settings, fullTracking);
            else
                changed = PipelineHelper.DisableTracking(resourceName, correlationId, _settings, fullTracking);

            if (changed)
                status.Message = String.Format("Pipeline tracking for '{0}' is now {1}.", resourceName, enableReceiveLocation ? "enabled" : "disabled");
            else
                status.Message = String.Format("Operation was not performed. Pipeline tracking for '{0}' was already {1}.", resourceName, enableReceiveLocation ? "enabled" : "disabled");

            return changed;
        }

        /// <summary>
        /// Opens a catalog on the BizTalk management connection string and looks the orchestration
        /// up by application and name. The catalog is disposed by the using block whether or not
        /// anything was saved.
        /// </summary>
        private bool OrchestrationExecute(string resourceName, string categoryName, string applicationName, OrchestrationStatus orchestrationStatus)
        {
            bool changed = false;

            using (BtsCatalogExplorer catalog = new BtsCatalogExplorer())
            {
                catalog.ConnectionString = _settings.ConnectionString;

                BtsOrchestration orchestration = catalog.Applications[applicationName].Orchestrations[resourceName];

                if (orchestration != null)
                {
                    // Writing the status only when it differs makes a repeated request a no-op
                    // that returns false.
                    if (orchestration.Status != orchestrationStatus)
                    {
                        orchestration.Status = orchestrationStatus;

                        // SaveChanges commits the new status through the catalog; without this
                        // call the assignment above would not be persisted.
                        catalog.SaveChanges();

                        changed = true;
                    }
                }
            }

            return changed;
        }
        #endregion

        #endregion
    }
}
