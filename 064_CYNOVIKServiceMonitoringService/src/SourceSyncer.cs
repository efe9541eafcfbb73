/*
 * Polls one monitoring agent over HTTP and reconciles the categories, applications and resources
 * it reports with the stored ones. It then sends alarms for monitor views whose status changed.
 * SyncAndNotify drives each cycle: it reloads the stored agent, snapshots resources and monitor
 * view statuses, requests and maps the payload, applies deletes, inserts and updates, and finally
 * calls Notify, which compares the snapshots with the post-sync state and hands grouped alarms to
 * ExecuteAlarm. Request failures and mapping failures go to two handlers. Each either schedules a
 * retry by shortening sourcePollingInterval and raising requestTries, or marks the agent down,
 * flags its resources as errored and also runs Notify. The cached ETag, the retry counter and the
 * polling interval carry over from one cycle to the next on the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using VALRITO.Libraries.Common.ProductSecurity;
using VALRITO.Models.Generic.ProductSecurity;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins.Core.Alarms;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Models;
using CYNOVIK.Libraries.Utils.Extensions;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using log4net;
namespace CYNOVIK.Service.MonitoringService
{
	/// <summary>
	/// Holds per-agent state across repeated SyncAndNotify calls, so one instance should keep
	/// serving the same agent id for the conditional-request and retry logic to work.
	/// </summary>
	public class SourceSyncer
	{
		#region Declarations

		private AuditManager auditManager;
		private MonitorEventManager monitorEventManager;
		private MonitorAgentManager monitorAgentManager;
		private ResourceManager resourceManager;
		private ApplicationManager applicationManager;
		private CategoryManager categoryManager;
		private AlarmManager alarmManager;
		private DistributedNotificationManager distributedNotificationManager;
		private IntegrationManager integrationManager;
		private CustomFieldManager customFieldManager;
		private CustomMetaDataManager customMetaDataManager;
		private MonitorViewManager monitorViewManager;
		private SystemParameterManager systemParameterManager;
		private StylesheetManager stylesheetManager;
		/// <summary>
		/// Id of the agent this instance syncs, used for the agent reload and every per-agent
		/// category, application and resource lookup.
		/// </summary>
		private int _sourceId;
		/// <summary>
		/// Delay in milliseconds before the next poll. It is reset from the agent's PollingInterval
		/// at the start of each SyncAndNotify and lowered to the retry interval when a retry is
		/// scheduled. The constructor stores its interval argument as given.
		/// </summary>
		public double sourcePollingInterval;
		/// <summary>
		/// Snapshot of all monitor view statuses, taken before the request in SyncAndNotify. Notify
		/// compares it with a fresh read to detect status changes. It is null until a SyncAndNotify
		/// call gets past the deleted check.
		/// </summary>
		private List<MonitorStatus> monitorViewsStatusBeforeSync = null;
		/// <summary>
		/// Stored resources of this agent as they were before the current sync; Notify passes them
		/// to the helper together with the post-sync list to pick resources to notify.
		/// </summary>
		private List<Resource> resourcesBeforeSync = null;
		/// <summary>
		/// Consecutive failed attempts since the last mapped response or 304. While it is above
		/// zero, the next request omits If-None-Match, so the agent must return a full body instead
		/// of 304.
		/// </summary>
		public int requestTries;

		private readonly ILog _log;

		/// <summary>
		/// Helper used for logging, JSON mapping and the delete/insert/update/notify diffs that
		/// drive the sync steps below.
		/// </summary>
		public SourceHelper _sourceHelper;
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// ETag of the last successful response, sent back as If-None-Match so an unchanged agent
        /// can answer 304, which HandleRequestException treats as alive with nothing to sync.
        /// </summary>
        private string _eTag;
        #endregion
        /// <summary>
        /// The settings are cast to ExtendedServiceSettings, so any other IServiceSettings
        /// implementation throws InvalidCastException here. All managers share the same connection
        /// string and current user.
        /// </summary>
        public SourceSyncer(double interval, string currentUser, ref IServiceSettings settings, int sourceId)
		{
            _settings = (ExtendedServiceSettings)settings;
			sourcePollingInterval = interval;
            // The logger name embeds the agent id so entries from different syncers can be told
            // apart.
            this._log = LogManager.GetLogger(string.Format("Sync MonitorAgentId ({0}):", sourceId));
			this._sourceHelper = new SourceHelper(currentUser, ref settings, sourceId);
			
			this._sourceId = sourceId;
			// Constructor timing is measured always but logged only when EnableDebugOutput is set.
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			this.auditManager = new CYNOVIK.Libraries.Core.AuditManager(settings.ConnectionString, currentUser);
			this.monitorEventManager = new CYNOVIK.Libraries.Core.MonitorEventManager(settings.ConnectionString, currentUser);
			this.monitorAgentManager = new CYNOVIK.Libraries.Core.MonitorAgentManager(settings.ConnectionString, currentUser);
			this.resourceManager = new CYNOVIK.Libraries.Core.ResourceManager(settings.ConnectionString, currentUser);
			this.applicationManager = new CYNOVIK.Libraries.Core.ApplicationManager(settings.ConnectionString, currentUser);
			this.categoryManager = new CYNOVIK.Libraries.Core.CategoryManager(settings.ConnectionString, currentUser);
			this.alarmManager = new CYNOVIK.Libraries.Core.AlarmManager(settings.ConnectionString, currentUser);
			this.distributedNotificationManager = new CYNOVIK.Libraries.Core.DistributedNotificationManager(settings.ConnectionString, currentUser);
			this.integrationManager = new CYNOVIK.Libraries.Core.IntegrationManager(settings.ConnectionString, currentUser);
			this.customFieldManager = new CYNOVIK.Libraries.Core.CustomFieldManager(settings.ConnectionString, currentUser);
			this.customMetaDataManager = new CYNOVIK.Libraries.Core.CustomMetaDataManager(settings.ConnectionString, currentUser);
			this.monitorViewManager = new CYNOVIK.Libraries.Core.MonitorViewManager(settings.ConnectionString, currentUser);
			this.systemParameterManager = new CYNOVIK.Libraries.Core.SystemParameterManager(settings.ConnectionString, currentUser);
			this.stylesheetManager = new CYNOVIK.Libraries.Core.StylesheetManager(settings.ConnectionString, currentUser);			

            stopwatch.Stop();
			if (this._settings.EnableDebugOutput) this._sourceHelper.Log(string.Format("Time elapsed in source sync constructor: {0} ms", stopwatch.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
			stopwatch.Reset();
        }

        /// <summary>
        /// Chooses the transport by connection type. Both paths catch WebException into the
        /// returned ServerData, so callers check Exception and HttpStatusCode rather than relying
        /// on a throw.
        /// </summary>
        public ServerData RequestSourceData(MonitorAgent source)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            ServerData serverData;

            if (source.ConnectionType == ConnectionType.ServiceBusRelay)
                serverData = RequestMethodServiceBusRelay(source);
            else
                serverData = RequestMethodDefault(source);

            stopwatch.Stop();
            if (this._settings.EnableDebugOutput) this._sourceHelper.Log(string.Format("Time elapsed in RequestData: {0} ms", stopwatch.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
            stopwatch.Reset();

            return serverData;
        }

        /// <summary>
        /// Reads three named values from the agent's AuthenticationKey: two build the relay
        /// Authorization token for the service URL, and the third is sent as X-ApiKey when
        /// authentication is enabled.
        /// </summary>
        private ServerData RequestMethodServiceBusRelay(MonitorAgent source)
        {
            string SharedAccessKeyName = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKeyName");
            string SharedAccessKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("SharedAccessKey");
            string ApiAccessKey = source.AuthenticationKey.GetServiceBusRelayAuthenticationValue("AuthenticationKey");
            string serviceBusRelayToken = ServiceBusRelayHelper.CreateToken(source.ServiceURL, SharedAccessKeyName, SharedAccessKey);

            // Appends "source" to the service URL and adds a slash only when one is missing, so
            // bases ending in "/api" and "/api/" both yield "/api/source". An empty ServiceURL
            // makes Last() throw InvalidOperationException.
            string URL = source.ServiceURL;
            if (URL.Last() != '/') URL += "/";

            URL += "source";

            this._sourceHelper.Log(string.Format("Requesting data from (URL: {0})", URL), SourceHelper.LogLevel.DEBUG);

            ServerData serverData = new ServerData();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
            request.Headers.Set("Authorization", serviceBusRelayToken);

            // A conditional request is made only on a first attempt with a known ETag. After a
            // failed attempt the header is cleared so the retry gets the full payload.
            if (!string.IsNullOrEmpty(this._eTag) && this.requestTries == 0)
                request.Headers.Set("If-None-Match", this._eTag);
            else
                request.Headers.Set("If-None-Match", null);

            // The agent's Timeout is in seconds and the request's in milliseconds, so 30 becomes
            // 30000. Null, zero or negative values fall back to 120 seconds (120000 ms).
            if (source.Timeout != null
                && source.Timeout > 0)
            {
                this._sourceHelper.Log(string.Format("Request Timeout: {0} Seconds", source.Timeout.ToString()), SourceHelper.LogLevel.DEBUG);
                request.Timeout = (int)this.SecondsToMilliseconds((int)source.Timeout);
            }
            else
                request.Timeout = (int)this.SecondsToMilliseconds(120);

            if (source.AuthenticationEnabled)
                request.Headers.Set("X-ApiKey", ApiAccessKey);

            try
            {
                // The whole body is read as text; mapping it to a model happens later in
                // SyncAndNotify.
                using (WebResponse response = request.GetResponse())
                {
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();

                var eTag = response.Headers.Get("ETag");

                // Only a non-empty ETag replaces the cached one. A response without one leaves the
                // previous value for the next conditional request.
                if (!string.IsNullOrEmpty(eTag))
                {
                    this._sourceHelper.Log(string.Format("ETag found: {0}", eTag), SourceHelper.LogLevel.DEBUG);
                    this._eTag = eTag;
                }
                else
                {
                    this._sourceHelper.Log($"Empty ETag found. Reason: This might be the initial call to server.", SourceHelper.LogLevel.DEBUG);
                }

                serverData.Result = content;
                }
            }
            catch (WebException ex)
            {
                // HttpWebRequest reports non-success statuses, 304 included, as a WebException
                // that carries the response. That is why Not Modified arrives here and is only
                // recorded in HttpStatusCode.
                if (ex.Response != null)
                {
                    HttpStatusCode statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    this._sourceHelper.Log(string.Format("WebException thrown. StatusCode {0}.", statusCode), SourceHelper.LogLevel.DEBUG);

                    // A 401 is logged as an error, but its body is not read into Result.
                    if (statusCode == HttpStatusCode.Unauthorized)
                    {
                        this._sourceHelper.Log($"Monitoring Agent is secured", SourceHelper.LogLevel.ERROR);
                    }
                    else if (statusCode != HttpStatusCode.NotModified)
                    {
                        this._sourceHelper.Log(string.Format("Exception while requesting data. StatusCode: {0}. Exception: {1}", statusCode, ex.ToString()), SourceHelper.LogLevel.ERROR);

                        // For other statuses the error body becomes Result, so the
                        // connection-error text built in HandleRequestException can include it.
                        serverData.Result = this.GetErrorFromResponse(ex);
                    }

                    serverData.HttpStatusCode = statusCode;
                }
                else
                {
                    // With no response (timeout, name resolution, refused connection), only the
                    // WebException status is logged and HttpStatusCode is not assigned here.
                    this._sourceHelper.Log(string.Format("WebException thrown. Status {0}.", ex.Status.ToString()), SourceHelper.LogLevel.DEBUG);
                }
                // Exception is set for every WebException, 304 included, which is why
                // SyncAndNotify routes Not Modified through HandleRequestException.
                serverData.Exception = ex;
            }

            return serverData;
        }

        /// <summary>
        /// Rewinds and reads the error response body. Because the stream is cast to MemoryStream, a
        /// stream of another type, like any read failure, is swallowed and yields null. An empty
        /// body yields an empty string.
        /// </summary>
        public string GetErrorFromResponse(WebException ex)
        {
            string feedbackContent = string.Empty;

            try
            {
                var responseStream = (MemoryStream)(((HttpWebResponse)ex.Response).GetResponseStream());
                responseStream.Position = 0;
                feedbackContent = new StreamReader(responseStream).ReadToEnd();
                this._sourceHelper.Log($"Error Body: '{feedbackContent}'", SourceHelper.LogLevel.DEBUG);

                return feedbackContent;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Same flow as the relay path without a relay token; here the whole AuthenticationKey
        /// value is sent as X-ApiKey.
        /// </summary>
        private ServerData RequestMethodDefault(MonitorAgent source)
        {
            string URL = source.ServiceURL;
            if (URL.Last() != '/') URL += "/";

            URL += "source";

            this._sourceHelper.Log(string.Format("Requesting data from (URL: {0})", URL), SourceHelper.LogLevel.DEBUG);

            ServerData serverData = new ServerData();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
            // Same rule as the relay path: If-None-Match is sent only on a first attempt with a
            // cached ETag.
            if (!string.IsNullOrEmpty(this._eTag) && this.requestTries == 0)
                request.Headers.Set("If-None-Match", this._eTag);
            else
                request.Headers.Set("If-None-Match", null);

            // Null or non-positive timeouts again fall back to 120 seconds.
            if (source.Timeout != null
                && source.Timeout > 0)
            {
                this._sourceHelper.Log(string.Format("Request Timeout: {0} Seconds", source.Timeout.ToString()), SourceHelper.LogLevel.DEBUG);
                request.Timeout = (int)this.SecondsToMilliseconds((int)source.Timeout);
            }
            else
                request.Timeout = (int)this.SecondsToMilliseconds(120);

            if (source.AuthenticationEnabled)
                request.Headers.Set("X-ApiKey", source.AuthenticationKey);

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                string content = new StreamReader(response.GetResponseStream()).ReadToEnd();

                var eTag = response.Headers.Get("ETag");

                if (!string.IsNullOrEmpty(eTag))
                {
                    this._sourceHelper.Log(string.Format("ETag found: {0}", eTag), SourceHelper.LogLevel.DEBUG);
                    this._eTag = eTag;
                }
                else
                {
                    this._sourceHelper.Log($"Empty ETag found. Reason: This might be the initial call to server.", SourceHelper.LogLevel.DEBUG);
                }

                serverData.Result = content;
                }
            }
            catch (WebException ex)
            {
                // Error handling matches the relay path: 304 and 401 leave Result unset, while
                // other statuses carry the error body.
                if (ex.Response != null)
                {
                    HttpStatusCode statusCode = ((HttpWebResponse)ex.Response).StatusCode;
                    this._sourceHelper.Log(string.Format("WebException thrown. StatusCode {0}.", statusCode), SourceHelper.LogLevel.DEBUG);

                    if (statusCode == HttpStatusCode.Unauthorized)
                    {
                        this._sourceHelper.Log($"Monitoring Agent is secured", SourceHelper.LogLevel.ERROR);
                    }
                    else if (statusCode != HttpStatusCode.NotModified)
                    {
                        this._sourceHelper.Log(string.Format("Exception while requesting data. StatusCode: {0}. Exception: {1}", statusCode, ex.ToString()), SourceHelper.LogLevel.ERROR);

                        serverData.Result = this.GetErrorFromResponse(ex);
                    }

                    serverData.HttpStatusCode = statusCode;
                }
                else
                {
                    this._sourceHelper.Log(string.Format("WebException thrown. Status {0}.", ex.Status.ToString()), SourceHelper.LogLevel.DEBUG);
                }
                serverData.Exception = ex;
            }

            return serverData;
        }

        /// <summary>
        /// isDeleted is true only when the stored agent is flagged deleted. Every other exit,
        /// including request and mapping failures, reports false.
        /// </summary>
        public void SyncAndNotify( out bool isDeleted, ref LogAuditHelper logAuditHelper)
		{
            Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			if (this._settings.EnableDebugOutput) this._sourceHelper.Log("Entered SyncAndNotify", SourceHelper.LogLevel.DEBUG);

			// The agent is reloaded every cycle, so changes to polling interval, retry settings,
			// timeout, credentials or the deleted flag take effect without recreating the syncer.
			MonitorAgent source = this.monitorAgentManager.GetById(this._sourceId, true);
			// PollingInterval is in seconds, so 60 sets 60000 ms. The retry handlers may overwrite
			// it later in this same call.
			this.sourcePollingInterval = this.SecondsToMilliseconds(source.PollingInterval);

			if (source.IsDeleted)
			{
				isDeleted = true;
				this._sourceHelper.Log(string.Format("Monitoring Agent with id {0} is flagged as deleted. Exiting SyncAndNotify", this._sourceId), SourceHelper.LogLevel.INFO);
				
				return;
			}
			else
				isDeleted = false;

			// Snapshots are taken before the request so Notify has a baseline even when the
			// request fails and the error handlers mark resources as errored.
			this.monitorViewsStatusBeforeSync = this.monitorViewManager.GetAllStatus();
			// resourcesBeforeSync is materialized with ToList, while source.Resources comes from a
			// separate call. The diff helpers and error handlers work on source.Resources.
			this.resourcesBeforeSync = this.resourceManager.GetByMonitorAgentId(this._sourceId).ToList();
			source.Categories = this.categoryManager.GetByMonitorAgentId(this._sourceId).ToList();
			source.Applications = this.applicationManager.GetByMonitorAgentId(this._sourceId).ToList();
			source.Resources = this.resourceManager.GetByMonitorAgentId(this._sourceId);
			
			ServerData serverData = RequestSourceData(source);
			
			#region Exception
			// A request failure, 304 included, ends the cycle here, and mapping and syncing are
			// skipped.
			if (serverData.Exception != null)
			{
				this.HandleRequestException(ref isDeleted, source, serverData, ref logAuditHelper);

				return;
			}
            #endregion
            #region Map and handle MonitorAgent
            MonitorAgent externalMonitorAgent;
			try
			{
				if (this._settings.EnableDebugOutput) this._sourceHelper.Log("Mapping response to model.", SourceHelper.LogLevel.DEBUG);
				// The mapper is given a new agent seeded with only the stored id and name, plus
				// the raw response text.
				externalMonitorAgent = this._sourceHelper.MapJsonResponseToMonitorAgentModel(new MonitorAgent { MonitorAgentId = source.MonitorAgentId, Name = source.Name }, serverData.Result, ref logAuditHelper);
			}
			catch (Exception mapException)
			{
				// A body that cannot be mapped goes through its own retry and down-marking logic,
				// separate from transport errors.
				this.HandleMapJsonResponseToSourceModelException(source, serverData, ref logAuditHelper, mapException);

				return;
			}
			// Reaching this point means the agent answered with a mappable body. The agent is
			// marked alive, the retry counter resets so the next request may be conditional again,
			// and any stored error text is cleared.
			this.monitorAgentManager.AliveStatus(source, true);
			this.requestTries = 0;
            if (source.LogText != null)
            {
                source.LogText = null; // Reset
                this.monitorAgentManager.SaveLogText(source, null);
            }

			// Agent-level fields are updated first; the returned instance is the same object, now
			// possibly modified.
			source = this.SyncMonitorAgent(source, externalMonitorAgent, ref logAuditHelper);
			#endregion
			// Order matters. Categories are synced and then reloaded as active only, and the
			// external model is passed through UpdateExternalSourceWithCategories before
			// applications are diffed. The same is done with applications before resources, so
			// each diff sees what the previous step wrote.
			this.SyncCategories(source, externalMonitorAgent, ref logAuditHelper);
			source.Categories = this.categoryManager.GetActiveByMonitorAgentId(this._sourceId).ToList();
			externalMonitorAgent = this._sourceHelper.UpdateExternalSourceWithCategories(source, externalMonitorAgent);
			this.SyncApplications(source, externalMonitorAgent, ref logAuditHelper);
			source.Applications = this.applicationManager.GetActiveByMonitorAgentId(this._sourceId).ToList();
			externalMonitorAgent = this._sourceHelper.UpdateExternalSourceWithApplications(source, externalMonitorAgent);
			this.SyncResources(source, externalMonitorAgent, ref logAuditHelper);
			// Notify runs after every successful sync, even when nothing changed; it decides from
			// the snapshots whether any alarm is due.
			this.Notify(ref logAuditHelper);

			stopWatch.Stop();
			if (this._settings.EnableDebugOutput) this._sourceHelper.Log(string.Format("Time elapsed in SyncAndNotify: {0} ms", stopWatch.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
			stopWatch.Reset();
        }

        /// <summary>
        /// Writes the six agent descriptors from the response only when at least one differs, so an
        /// unchanged agent causes no save.
        /// </summary>
        private MonitorAgent SyncMonitorAgent(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
		{
            if (monitorAgent.Environment != externalMonitorAgent.Environment
				|| monitorAgent.Server != externalMonitorAgent.Server
				|| monitorAgent.Version != externalMonitorAgent.Version
				|| monitorAgent.AgentType != externalMonitorAgent.AgentType
				|| monitorAgent.IsSupportingMetrics != externalMonitorAgent.IsSupportingMetrics
				|| monitorAgent.IsSupportingDynamicValues != externalMonitorAgent.IsSupportingDynamicValues)
			{

				this._sourceHelper.Log(string.Format("Updating the Monitoring Agent, {0}", monitorAgent.ToString()), SourceHelper.LogLevel.DEBUG);

				monitorAgent.Environment = externalMonitorAgent.Environment;
				monitorAgent.Server = externalMonitorAgent.Server;
				monitorAgent.Version = externalMonitorAgent.Version;
				monitorAgent.AgentType = externalMonitorAgent.AgentType;
				monitorAgent.IsSupportingMetrics = externalMonitorAgent.IsSupportingMetrics;
				monitorAgent.IsSupportingDynamicValues = externalMonitorAgent.IsSupportingDynamicValues;

                this.monitorAgentManager.SaveSync(monitorAgent, logAuditHelper.CorrelationId);
			}

			return monitorAgent;
		}

		/// <summary>
		/// Deletes go first, then inserts, then updates, with one manager call per category. The
		/// two agents are not reloaded between the three steps, and an empty list skips both its
		/// log line and its writes.
		/// </summary>
		private void SyncCategories(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
		{
            List<Category> deleteCategories = this._sourceHelper.GetCategoriesToDelete(monitorAgent, externalMonitorAgent);

			if (deleteCategories.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Deleting {0} categories in the model no longer part of the response Source.", deleteCategories.Count), SourceHelper.LogLevel.DEBUG);
                
                foreach (Category category in deleteCategories)
				{
                    categoryManager.Delete(category, logAuditHelper.CorrelationId);
				}
			}

			List<Category> insertCategories = this._sourceHelper.GetCategoriesToInsert(monitorAgent, externalMonitorAgent);

			if (insertCategories.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Insert {0} categories that are not existing in the this source.", insertCategories.Count), SourceHelper.LogLevel.DEBUG);

                foreach (Category category in insertCategories)
				{
                    this.categoryManager.Insert(category, logAuditHelper.CorrelationId);
				}
			}

			List<Category> updateCategories = this._sourceHelper.GetCategoriesToUpdate(monitorAgent, externalMonitorAgent);

			if (updateCategories.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Update {0} existing categories with the ones received.", updateCategories.Count), SourceHelper.LogLevel.DEBUG);

                foreach (Category category in updateCategories)
                {
                    this.categoryManager.Update(category, logAuditHelper.CorrelationId);
                }
            }
        }

        /// <summary>
        /// Same delete, insert, update order as categories, with one manager call per application.
        /// </summary>
        private void SyncApplications(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
		{
            var deleteApplications = this._sourceHelper.GetApplicationsToDelete(monitorAgent, externalMonitorAgent);

			if (deleteApplications.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Deleting {0} applications in model that have not been found in response source.", deleteApplications.Count), SourceHelper.LogLevel.DEBUG);

                foreach (var application in deleteApplications)
                {
                    this.applicationManager.Delete(application, logAuditHelper.CorrelationId);
                }
			}

			List<Application> insertApplications = this._sourceHelper.GetApplicationsToInsert(monitorAgent, externalMonitorAgent);

			if (insertApplications.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Insert {0} applications that are not existing in the this source.", insertApplications.Count), SourceHelper.LogLevel.DEBUG);

                foreach (Application application in insertApplications)
                {
                    this.applicationManager.Insert(application, logAuditHelper.CorrelationId);
                }
            }

			List<Application> updateApplications = this._sourceHelper.GetApplicationsToUpdate(monitorAgent, externalMonitorAgent);

			if (updateApplications.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Update {0} existing applications with the ones received.", updateApplications.Count), SourceHelper.LogLevel.DEBUG);

                foreach (Application application in updateApplications)
                {
                    this.applicationManager.Update(application, logAuditHelper.CorrelationId);
                }
            }
        }

        /// <summary>
        /// Resources use one bulk call per non-empty list, in the same delete, insert, update
        /// order.
        /// </summary>
        private void SyncResources(MonitorAgent source, MonitorAgent externalMonitorAgent, ref LogAuditHelper logAuditHelper)
		{
            var deleteResources = this._sourceHelper.GetResourcesToDelete(source, externalMonitorAgent);
			
			if (deleteResources.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Deleting {0} resources in model that have not been found in response source.", deleteResources.Count), SourceHelper.LogLevel.DEBUG);

                this.resourceManager.BulkDelete(deleteResources, logAuditHelper.CorrelationId);
			}

			List<Resource> insertResources = this._sourceHelper.GetResourcesToInsert(source, externalMonitorAgent);

			if (insertResources.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Insert {0} resources that are not existing in the this source.", insertResources.Count), SourceHelper.LogLevel.DEBUG);

				this.resourceManager.BulkInsert(insertResources, logAuditHelper.CorrelationId);
			}

			List<Resource> updateResources = this._sourceHelper.GetResourcesToUpdate(source, externalMonitorAgent);

			if (updateResources.Count > 0)
			{
				this._sourceHelper.Log(string.Format("Update {0} existing resources with the ones received.", updateResources.Count), SourceHelper.LogLevel.DEBUG);

				this.resourceManager.BulkUpdate(updateResources, logAuditHelper.CorrelationId);
			}
        }

        /// <summary>
        /// Retries use the agent's RetryCount when non-negative (0 disables retries) and
        /// RetryInterval when positive; otherwise 2 retries 5 seconds apart. With the defaults,
        /// failures at requestTries 0 and 1 schedule retries 1 and 2 at 5000 ms, and the failure at
        /// requestTries 2 marks the agent down.
        /// </summary>
        private void HandleMapJsonResponseToSourceModelException(MonitorAgent monitorAgent, ServerData serverData, ref LogAuditHelper logAuditHelper, Exception exception)
		{
            int retryCount = 2;
			int retryInterval = 5;

			if (monitorAgent.RetryCount != null
				&& monitorAgent.RetryCount >= 0)
				retryCount = (int)monitorAgent.RetryCount;

			if (monitorAgent.RetryInterval != null
				&& monitorAgent.RetryInterval > 0)
				retryInterval = (int)monitorAgent.RetryInterval;

			// The failure is both audited and logged, and the raw response is logged separately to
			// help diagnose the mapping error.
			string message = String.Format("Monitoring Agent '{0}' with id '{1}' is not available. Failed while mapping data contract. Exception: {2}", monitorAgent.Name, monitorAgent.MonitorAgentId, exception.Message);
			auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Warning, LogAuditLevel.Error));
			this._sourceHelper.Log(message, SourceHelper.LogLevel.WARNING);
			this._sourceHelper.Log(string.Format("Monitoring Agent '{0}' with id '{1}' got response: '{2}'", monitorAgent.Name, monitorAgent.MonitorAgentId, serverData.Result), SourceHelper.LogLevel.WARNING);

			// requestTries is shared with HandleRequestException, so mixed request and mapping
			// failures count against one budget.
			if (this.requestTries < retryCount)
			{
				this.requestTries++;
				message = string.Format("Retrying to request source [{0} of {1}] in {2} second(s)", this.requestTries, retryCount, retryInterval);
				auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Warning, LogAuditLevel.Information));
				this._sourceHelper.Log(message, SourceHelper.LogLevel.INFO);
				// Shortens the next poll to the retry interval; SyncAndNotify restores the regular
				// interval at the start of the next cycle.
				this.sourcePollingInterval = this.SecondsToMilliseconds(retryInterval);

                return;
			}
			// requestTries is not reset here, so until a mapped or 304 response arrives, every
			// further failure comes straight to this path without retrying.
			this.monitorAgentManager.AliveStatus(monitorAgent, false);
			List<Resource> statusChangedResources = new List<Resource>();
			message = string.Format("Error while mapping the Monitoring Agent response to model, exception: '{0}', response: '{1}'", exception.Message, serverData.Result);
			// Log text is saved only when it differs, so a repeating failure does not write it on
			// every poll.
			if (String.Compare(monitorAgent.LogText, message) != 0)
			{
				monitorAgent.LogText = message;
                monitorAgentManager.SaveLogText(monitorAgent, message);
			}
			// Only non-deleted resources not already in this exact error state are changed and
			// collected. A repeated failure therefore produces an empty update list.
			foreach (var resource in monitorAgent.Resources)
			{
				message = "Monitoring Agent is not available";

				if (resource.IsDeleted == false)
				{
					if (resource.StatusCode != MonitorStatusCode.Error
						|| String.Compare(resource.LogText, message) != 0)
					{
						resource.StatusCode = MonitorStatusCode.Error;
						resource.LogText = message;
						resource.ErrorCode = MonitorConnectionErrorCode.MonitorAgentNotAvailable;
						statusChangedResources.Add(resource);
					}
				}
			}

            // BulkUpdate is called even with an empty list. Notify then compares the persisted
            // state with resourcesBeforeSync, so resources that just turned to Error can raise
            // alarms.
            resourceManager.BulkUpdate(statusChangedResources, logAuditHelper.CorrelationId);
			this.Notify(ref logAuditHelper);
        }

        /// <summary>
        /// A 304 counts as a healthy poll: the counter resets and the agent is marked alive, with
        /// no sync or notification.
        /// </summary>
        private void HandleRequestException(ref bool isDeleted, MonitorAgent monitorAgent, ServerData serverData, ref LogAuditHelper logAuditHelper)
		{
            if (serverData.HttpStatusCode == HttpStatusCode.NotModified)
			{
				this.requestTries = 0;
				this.monitorAgentManager.AliveStatus(monitorAgent, true); 

                return;
			}
			// Same retry defaults and validation as the mapping-failure handler: 2 retries, 5
			// seconds, with RetryCount 0 allowed and RetryInterval 0 ignored.
			int retryCount = 2;
			int retryInterval = 5;

			if (monitorAgent.RetryCount != null
				&& monitorAgent.RetryCount >= 0)
				retryCount = (int)monitorAgent.RetryCount;

			if (monitorAgent.RetryInterval != null
				&& monitorAgent.RetryInterval > 0)
				retryInterval = (int)monitorAgent.RetryInterval;

			string message;

			// Within the retry budget, the failure is audited and the next poll is moved closer.
			if (this.requestTries < retryCount)
			{
				// A 401 returns without raising requestTries or changing sourcePollingInterval.
				// While the counter is below the budget, repeated 401s keep taking this branch at
				// the regular interval and the agent is not marked down.
				if (serverData.HttpStatusCode == HttpStatusCode.Unauthorized)
				{
					message = String.Format("Monitoring Agent '{0}' with id {1} returned HTTP status : Unauthorized", monitorAgent.Name, this._sourceId);
					auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
					this._sourceHelper.Log(message, SourceHelper.LogLevel.WARNING);

                    return;
				}

				string statusDescription = string.Empty;
				// StatusDescription is only available when the WebException carried a response;
				// timeouts and refused connections leave it empty.
				if (serverData.Exception.Response != null)
					statusDescription = ((HttpWebResponse)serverData.Exception.Response).StatusDescription;

				message = String.Format("Error requesting the Monitoring Agent response HTTP status: {0}, Exception: '{1}'", statusDescription, serverData.Exception.Message);
				auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
				this._sourceHelper.Log(message, SourceHelper.LogLevel.WARNING);
				// The counter is raised before the retry message is built, so the first retry
				// reads "[1 of 2]" with defaults.
				this.requestTries++;
				message = String.Format("Retrying to request Monitoring Agent [{0} of {1}] in {2} second(s)", this.requestTries, retryCount, retryInterval);
				auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Warning, LogAuditLevel.Information));
				this._sourceHelper.Log(message, SourceHelper.LogLevel.INFO);

				this.sourcePollingInterval = this.SecondsToMilliseconds(retryInterval);

                return;
			}
			// The budget is exhausted: the agent is marked down and, as in the mapping handler,
			// requestTries stays at its value until a success or 304.
			this.monitorAgentManager.AliveStatus(monitorAgent, false);

			message = String.Format("Connection Error, Monitoring Agent '{0}' with id {1} is not available", monitorAgent.Name, this._sourceId);
			auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Warning, LogAuditLevel.Error));
			this._sourceHelper.Log(message, SourceHelper.LogLevel.ERROR);

			List<Resource> statusChangedResources = new List<Resource>();
			string statusDescriptionMessage = string.Empty;
			if (serverData.Exception.Response != null)
				statusDescriptionMessage = ((HttpWebResponse)serverData.Exception.Response).StatusDescription;

			// Builds multi-line log text. The HTTP status and response lines are added only when
			// non-empty, so a timeout yields just the heading and the exception line.
			var sb = new StringBuilder();
			sb.AppendLine("Connection Error, Monitoring Agent is not available.");
			sb.AppendLine($"Exception: '{serverData.Exception.Message}'");
			
			if (!string.IsNullOrEmpty(statusDescriptionMessage))
				sb.AppendLine($"HTTP status: {statusDescriptionMessage}");

			if (!string.IsNullOrEmpty(serverData.Result))
				sb.AppendLine($"Response:\r\n{serverData.Result}");

			message = sb.ToString();

			// The log text is only saved when it changes, to avoid rewriting it on every failed
			// poll.
			if (String.Compare(monitorAgent.LogText, message) != 0)
			{
				monitorAgent.LogText = message;
				this.monitorAgentManager.SaveLogText(monitorAgent, message);
			}
			// Resources get a fixed short message, so the comparison below stays stable across
			// polls while the agent-level text may vary.
			message = "Monitoring Agent is not available";
			foreach (Resource resource in monitorAgent.Resources)
			{
				if (resource.IsDeleted == false)
				{
					if (resource.StatusCode != MonitorStatusCode.Error
						|| String.Compare(resource.LogText, message) != 0)
					{
						resource.StatusCode = MonitorStatusCode.Error;
						resource.LogText = message;
						resource.ErrorCode = MonitorConnectionErrorCode.MonitorAgentNotAvailable;
						statusChangedResources.Add(resource);
					}
				}
			}

			// As in the mapping handler, the update may be empty, and Notify still runs to alarm
			// on resources that just changed to Error.
			resourceManager.BulkUpdate(statusChangedResources, logAuditHelper.CorrelationId);
			this.Notify(ref logAuditHelper);
		}

		/// <summary>
		/// Picks resources to notify by comparing the active resources after sync with
		/// resourcesBeforeSync. It then walks their monitor views, collects alarms into groups and
		/// runs each group once through ExecuteAlarm.
		/// </summary>
		private void Notify(ref LogAuditHelper logAuditHelper)
		{
            Stopwatch stopWatch = new Stopwatch();
			stopWatch.Start();
			// Only active resources are compared against the pre-sync snapshot.
			var resourcesAfterSync = this.resourceManager.GetActiveByMonitorAgentId(this._sourceId).ToList();
			List<Resource> resourcesToNotify = this._sourceHelper.GetResroucesToNotify(resourcesAfterSync, this.resourcesBeforeSync);
			List<AlarmGroup> alarmGroups = new List<AlarmGroup>();
			this._sourceHelper.Log(string.Format("Creating AlarmGroups which will be sent to ExecuteAlarm(), NumberOfResources: {0}", resourcesToNotify.Count), SourceHelper.LogLevel.DEBUG);
			// The counters only feed the INFO log line at the end.
			int numberOfMonitorViewsDBCalls = 0;
			int numberOfResourceDBCalls = 0;
			int numberOfAlarmsDBCalls = 0;

			//Get monitorViewsStatus after sync.
			List<MonitorStatus> monitorViewsStatusAfterSync = this.monitorViewManager.GetAllStatus();

			foreach (Resource resource in resourcesToNotify)
			{
				// Views are loaded per resource, so a view shared by several notified resources is
				// loaded once for each of them.
				List<MonitorView> monitorViews = this.monitorViewManager.GetMonitorViewsByResource((int)resource.ResourceId).ToList();
				numberOfMonitorViewsDBCalls++;

				foreach (var mv in monitorViews)
				{
					// Each view is looked up by id in both snapshots. First throws
					// InvalidOperationException if a view is absent from either list, and a null
					// status counts as Information.
					MonitorStatusCode monitorViewStatusBeforeSync = this.GetMonitorStatusCodeOrDefault(this.monitorViewsStatusBeforeSync.First(s => s.MessageViewId == mv.MonitorViewId).StatusCode);
					MonitorStatusCode monitorViewStatusAfterSync = this.GetMonitorStatusCodeOrDefault(monitorViewsStatusAfterSync.First(s => s.MessageViewId == mv.MonitorViewId).StatusCode);

					// A view qualifies when its status changed or when it has any UdpHighFrequency
					// alarm. Warning to Error sends every alarm of the view, while Error to Error
					// sends only its UdpHighFrequency alarms.
					if (monitorViewStatusBeforeSync != monitorViewStatusAfterSync
						|| mv.Alarms.Any(a => a.AlarmTriggerType == AlarmTriggerTypes.UdpHighFrequency))
					{
						List<Alarm> alarms;

						if (monitorViewStatusBeforeSync != monitorViewStatusAfterSync)
						{
							alarms = mv.Alarms;
						}
						else
						{
							alarms = mv.Alarms.Where(a => a.AlarmTriggerType == AlarmTriggerTypes.UdpHighFrequency).ToList();
						}

						foreach (var alarm in alarms)
						{
							// Groups are keyed by alarm id, specific stylesheet id and specific
							// options, so one alarm with two option sets forms two groups, each
							// run once with all of its views and resources.
							AlarmGroup ag = alarmGroups.FirstOrDefault(g => g.Alarm.AlarmId == alarm.AlarmId && g.Alarm.SpecificStylesheetId == alarm.SpecificStylesheetId && g.Alarm.SpecificOptions == alarm.SpecificOptions);

							if (ag == null)
							{
								// The group holds the alarm taken from the view. Its settings are
								// copied from a fresh GetById load, and that load's stylesheet is
								// copied only when the alarm uses stylesheets without a specific
								// one.
								ag = new AlarmGroup { Alarm = alarm };
								Alarm fcAlarm = this.alarmManager.GetById((int)alarm.AlarmId);
								ag.Alarm.Settings = fcAlarm.Settings;
								if (alarm.UsingStylesheet)
								{
									if (alarm.SpecificStylesheetId == null)
										ag.Alarm.Stylesheet = fcAlarm.Stylesheet;
								}
								numberOfAlarmsDBCalls++;
								alarmGroups.Add(ag);
							}

							// A view is added to a group once. Its resources, active integrations
							// and their custom fields and metadata are loaded only at that point,
							// so repeat hits for the same view in a group cost no further queries.
							if (ag.MonitorViews.Any(amv => amv.MonitorViewId == mv.MonitorViewId) == false)
							{
								mv.Resources = this.resourceManager.GetAllByMessageViewId((int)mv.MonitorViewId);
								numberOfResourceDBCalls++;
								mv.Integrations = this.integrationManager.GetAllActiveByMessageViewId((int)mv.MonitorViewId).ToList();
								if (mv.Integrations != null)
								{
									foreach (Integration integration in mv.Integrations)
									{
										integration.CustomFields = this.customFieldManager.GetCustomFieldsByIntegrationId(integration.IntegrationId.Value);
										integration.CustomMetaDatas = this.customMetaDataManager.GetCustomMetaDatasByIntegrationId(integration.IntegrationId.Value);
									}
								}
								ag.MonitorViews.Add(mv);
							}

							// A resource is listed once per group even when it reaches the group
							// through several views.
							if (ag.Resources.Any(ar => ar.ResourceId == resource.ResourceId) == false)
							{
								ag.Resources.Add(resource);
							}

							// The post-sync status is stored on the view so ExecuteAlarm can pass
							// it to SetSentForAlarmInMonitorView.
							mv.StatusCode = monitorViewStatusAfterSync;
						}
					}
				}
			}

            this.ExecuteAlarm(alarmGroups, ref logAuditHelper);

			this._sourceHelper.Log(string.Format("Number of DB calls MonitorViews: {0}, Resources: {1}, Alarm : {2}"
				, numberOfMonitorViewsDBCalls
				, numberOfResourceDBCalls
				, numberOfAlarmsDBCalls), SourceHelper.LogLevel.INFO);

			stopWatch.Stop();
			if (this._settings.EnableDebugOutput) this._sourceHelper.Log(string.Format("Time elapsed in Notify: {0} ms", stopWatch.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
			stopWatch.Reset();
        }

		/// <summary>
		/// A null status is treated as Information; for example, a view with no computed status
		/// compares equal to one reporting Information.
		/// </summary>
		private MonitorStatusCode GetMonitorStatusCodeOrDefault(MonitorStatusCode? statusCode)
		{
			if (statusCode != null)
				return (MonitorStatusCode)statusCode;

			return MonitorStatusCode.Information;
		}

		/// <summary>
		/// Merges two view lists, dropping entries that MonitorViewComparer considers equal. A null
		/// first list returns rv itself.
		/// </summary>
		private List<MonitorView> UnionMonitorViewLists(List<MonitorView> resourceMonitorViews, List<MonitorView> rv)
		{
			if (resourceMonitorViews != null)
				resourceMonitorViews = resourceMonitorViews.Union(rv, new MonitorViewComparer()).ToList();
			else
				resourceMonitorViews = rv;
			return resourceMonitorViews;
		}

		/// <summary>
		/// With no groups nothing runs, not even the product key check.
		/// </summary>
		private void ExecuteAlarm(List<AlarmGroup> alarmGroups, ref LogAuditHelper logAuditHelper)
		{
            if (alarmGroups.Count > 0)
			{
				Stopwatch stopWatch = new Stopwatch();
				stopWatch.Start();
				this._sourceHelper.Log("Executing Alarm", SourceHelper.LogLevel.DEBUG);

				// Version, environment, customer name and product status are read once per call
				// and shared by all groups. GetProductStatus runs outside the per-group try, so an
				// invalid key throws out of ExecuteAlarm and Notify before any alarm is sent.
				string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
				string environment = this.systemParameterManager.GetByKey(SystemParameterKeys.EnvironmentName).Value;
				string customerName = this.systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value;
				ProductStatus productStatus = this.GetProductStatus();

				this._sourceHelper.Log(string.Format("AlarmGroups bigger than 0. AlarmGroups.Count: {0}", alarmGroups.Count), SourceHelper.LogLevel.DEBUG);
				// Per-call cache of specific stylesheets, so each id is loaded from the database
				// at most once across groups.
				List<Stylesheet> stylesheets = new List<Stylesheet>();
				foreach (var ag in alarmGroups)
				{
					// The plugin is found by matching AlarmPluginId with the alarm's AlarmId.
					// Without a match the group is audited as critical and skipped.
					IAlarmPluginBase alarmPlugin = this._settings.AlarmPlugins.Where(ap => ap.AlarmPluginId == ag.Alarm.AlarmId).FirstOrDefault();
					if (alarmPlugin != null)
					{
						try
						{	
							this._sourceHelper.Log(string.Format("Executing Alarm [Id={0}].", alarmPlugin.AlarmPluginId), SourceHelper.LogLevel.DEBUG);
							this._sourceHelper.Log(string.Format("Number of monitor views '{0}', number of resources '{1}', Environment '{2}', Customer '{3}', Version '{4}'.",
								ag.MonitorViews.Count,
								ag.Resources.Count,
								environment,
								customerName,
								version), SourceHelper.LogLevel.DEBUG);

							// A null alarm object is turned into an exception so that it is
							// audited through the same catch.
							AlarmObject alarmObject = AlarmConvertModelContractHelper.CreateAlarmObject(ag.MonitorViews, ag.Resources, environment, customerName, version, this._settings);

							if (alarmObject != null)
							{
								alarmObject.ProductStatus = productStatus;
								this._sourceHelper.Log(string.Format("Product status: IsTrial: {0}", alarmObject.ProductStatus.IsTrial), SourceHelper.LogLevel.DEBUG);
								Stylesheet stylesheet = null;
								// A specific stylesheet comes from the cache or the database,
								// while the default one was attached in Notify. Without
								// UsingStylesheet, null is passed on.
								if (ag.Alarm.UsingStylesheet)
								{
									if (ag.Alarm.SpecificStylesheetId != null)
									{
										stylesheet = stylesheets.FirstOrDefault(s => s.StylesheetId.Value == ag.Alarm.SpecificStylesheetId.Value);
										if (stylesheet == null)
										{
											stylesheet = this.stylesheetManager.GetById((int)ag.Alarm.SpecificStylesheetId);
											stylesheets.Add(stylesheet);
										}
									}
									else
									{
										stylesheet = ag.Alarm.Stylesheet;
									}
								}

								// History and sent markers are written for every view right after
								// SendAlarm, before result.Exception is checked. A failure
								// reported by the plugin is therefore still recorded per view,
								// then rethrown into the catch for auditing.
								var result = DistributeAlarmHelper.SendAlarm(alarmPlugin, ag.Alarm, alarmObject, DistributeAlarmHelper.CreateLightStylesheet(stylesheet));
								foreach (var mv in ag.MonitorViews)
								{
									DistributeAlarmHelper.SaveHistory(this.distributedNotificationManager, result, mv, ag.Alarm, logAuditHelper.CorrelationId);
									// The sent marker records the plugin id, view id, the view's
									// post-sync status (null becoming Information) and the current
									// UTC time.
									this.alarmManager.SetSentForAlarmInMonitorView((int)alarmPlugin.AlarmPluginId, (int)mv.MonitorViewId, mv.StatusCode == null ? MonitorStatusCode.Information : (MonitorStatusCode)mv.StatusCode, DateTime.UtcNow);
								}

								this._sourceHelper.Log("Alarm executed.", SourceHelper.LogLevel.DEBUG);

								if (result != null && result.Exception != null) throw result.Exception;
							}
							else
								throw new InvalidDataException("AlarmObject is null...");
						}
						catch (Exception ex)
						{
							// A failure in one group is audited and logged, and the loop goes on
							// with the next group.
							string message = string.Format("Alarm plugin failed to handle distributed alarm. Alarm '{0}' with id {1} Exception '{2}'", alarmPlugin.Name, alarmPlugin.AlarmPluginId, ex.ToString());

							auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Warning, LogAuditLevel.Critical));
							this._sourceHelper.Log(message, SourceHelper.LogLevel.FATAL);
						}
					}
					else
					{
						string message = string.Format("Alarm plugin failed to handle distributed alarm. Alarm '{0}' with id {1}  was not found", ag.Alarm.Name, ag.Alarm.AlarmId);

						auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Warning, LogAuditLevel.Critical));
						this._sourceHelper.Log(message, SourceHelper.LogLevel.FATAL);
					}
				}
				stopWatch.Stop();
				if (this._settings.EnableDebugOutput) this._sourceHelper.Log(string.Format("Time elapsed in ExecuteAlarm: {0} ms", stopWatch.Elapsed.TotalMilliseconds), SourceHelper.LogLevel.DEBUG);
				stopWatch.Reset();
			}
        }

		/// <summary>
		/// Verifies the stored product key against the customer name; an invalid key throws a plain
		/// Exception. ExpirationDate is set only for trial keys, so for other keys it keeps the
		/// ProductStatus default.
		/// </summary>
		private ProductStatus GetProductStatus()
		{
			ProductStatus productStatus = new ProductStatus();

			SerialKey serialKey = SerialKeyVerification.VerifyKey((int)1, this.systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value, this.systemParameterManager.GetByKey(SystemParameterKeys.ProductKey).Value);
			if (!serialKey.IsValid)
				throw new Exception("Product key not valid!");

			productStatus.IsTrial = (serialKey.Type == SerialKeyType.Trial ? true : false);
			if (serialKey.Type == SerialKeyType.Trial)
				productStatus.ExpirationDate = serialKey.ExpirationDate;

			return productStatus;
		}

		/// <summary>
		/// Multiplies in int before widening to double, so 5 gives 5000.0. Inputs above 2147483
		/// seconds exceed the int range, and in the default unchecked context the product wraps
		/// around.
		/// </summary>
		private double SecondsToMilliseconds(int seconds)
		{
			return seconds * 1000;
		}
	}
}
