/*
 * Runs the logging service's start-up and shutdown. The constructor reads the clean-up and
 * message-processing intervals from system parameters, writes this host's endpoint URI and a newly
 * generated API key back into the product artifacts parameter, starts the periodic work items, and
 * then opens a web service host for ServiceApi. The work items and ServiceApi all receive
 * _processingPlugins by reference: the plugin checker fills it and the message-processing items
 * use it. Order matters: the database-creation item must finish its first run before the plugin
 * checker runs once, and only after that are the processing, clean-up and shrink items added and
 * all started.
 */
using VALRITO.Libraries.Service.WorkItems.StatisticWorkItem;
using System.Collections.Generic;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.Libraries.Service.Statistics;
using CYNOVIK.Service.LoggingService.WorkItems;

namespace CYNOVIK.Service.LoggingService {
    using System;
    using System.Diagnostics;
    using CYNOVIK.Service.LoggingService.Models;
    using Gallerel.Service.LoggingService.Models;
    using CYNOVIK.Service.LoggingService.WorkItems;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using CYNOVIK.Libraries.Core;
    using log4net;
    using VALRITO.Libraries.Common.Time;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Service;
    using CYNOVIK.Libraries.Service;
    using System.ServiceProcess;
    using System.ServiceModel;
    using CYNOVIK.Libraries.Model.Security.User;
    using CYNOVIK.Libraries.Contracts.ServiceContracts;
    using CYNOVIK.Libraries.DAL.Config;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Service.Enums;
    using System.Xml.Serialization;
    using System.Linq;
    using CYNOVIK.Libraries.Consts;
    using CYNOVIK.Libraries.Contracts;
    using LazyCache;
    using System.Runtime.Caching;
    using CYNOVIK.Libraries.Contracts.ApiContracts.Logging.RequestResponse.GetAll;
    using VALRITO.Libraries.Api;
    using VALRITO.Models.Generic.Artifacts.Extentions;

    using Model = CYNOVIK.Libraries.Model;
    using System.ServiceModel.Web;
    using System.Configuration;
    using VALRITO.Libraries.Service.Enums;
    using VALRITO.Models.Generic.Artifacts;
    using CYNOVIK.Libraries.Model.Config.Interfaces;
    using System.Data.SqlClient;

    public class Core : IMWorkItemControllerServiceCore {
        /// <summary>
        /// Cleared on every call to StartWorkerThreads and refilled by PluginCheckerWorkerItem; the
        /// same list instance is handed by reference to ServiceApi and the processing work items.
        /// </summary>
        private List<ProcessingPlugin> _processingPlugins = new List<ProcessingPlugin>();
        /// <summary>
        /// Treated as seconds, because StartWorkerThreads passes it through SecondsToMilliseconds;
        /// 1800 is half an hour.
        /// </summary>
        private int createLogDatabaseTimerInterval
            = 1800;
        /// <summary>
        /// Passed to the plugin checker as is, with no seconds conversion, unlike
        /// createLogDatabaseTimerInterval.
        /// </summary>
        private int checkForChangesInterval = 60000;

        public Core(ref VALRITO.Libraries.Service.Contracts.IServiceSettings settings)
                : base(typeof(Core), ref settings) {

            try {
                LogDebug("Init", null);
                // The -1 placeholders never reach StartWorkerThreads, because GetIntervals either
                // assigns both values or throws.
                double cleanUpTimerInterval = -1;
                double messageProcessingTimerInterval = -1;
                GetIntervals(out cleanUpTimerInterval, out messageProcessingTimerInterval);

                #region Create API
                // If the artifacts parameter is missing, Param.Value below throws, and the general
                // catch writes that to the event log before rethrowing.
                SystemParameter Param =
                    systemParameterManager.GetByKey(CYNOVIK.Libraries.Core.SystemParameterKeys.ProductArtifactsPath);

                var thisHost = 
                    ArtifactExtention.GetArtifactFromJsonString(Param.Value, Libraries.Model.Core.ArtifactTypes.LoggingService);

                thisHost.Uri = GetEndPointAddressByName("LoggingServiceEndPoint");
                 
                _apiConnection = new ApiConnection(thisHost);
                // A new key is generated on every construction, so each start replaces the key
                // stored in the artifact.
                _apiConnection.GenerateNewXApiKey();

                thisHost.XApiKey = _apiConnection.XApiKey;

                // The updated artifact is serialized back into the same JSON value, so the saved
                // parameter carries this run's URI and key.
                Param.Value = ArtifactExtention.SetArtifactToJsonString(Param.Value, thisHost);

                systemParameterManager.Save(Param, SequentialGuid.NewSequentialGuid());
                #endregion

                // Passing true makes the database-creation work item run synchronously, so a
                // critical error there aborts construction.
                StartWorkerThreads(
                    cleanUpTimerInterval, 
                    messageProcessingTimerInterval, 
                    true);
                ServiceApi serviceApi = new ServiceApi(
                    _version, ref _apiConnection, _currentUser, ref _settings, this, ref _processingPlugins);
                InternalStart(serviceApi);
            }
            catch (ConfigurationErrorsException ex) {
                // Configuration errors are only logged; unlike the general catch, they are not
                // written to the Windows event log.
                LogError("ConfigurationErrorsException", ex);
                throw ex;
            }
            catch (Exception ex) {
                LogError("Exception", ex);
                // The event log source is the configured service name, and the entry holds the
                // full exception text.
                EventLog eventLog = new EventLog { Source = _settings.ServiceName };
                eventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        internal void GetIntervals(
            out double cleanUpTimerInterval, 
            out double messageProcessingTimerInterval) {

            // Parameter values must parse as doubles: for example, "abc" or a missing parameter
            // throws ArgumentException.
            SystemParameter param =
                systemParameterManager.GetByKey(CYNOVIK.Libraries.Core.SystemParameterKeys.CleanUpTimerInterval);

            if (param == null ||
                !double.TryParse(param.Value, out cleanUpTimerInterval)) {

                throw new ArgumentException("Delete old monitor events timer interval value is not a valid double.");
            }
            try {
                // A SqlException from this lookup is rethrown as ConfigurationErrorsException, so
                // the constructor handles it in its configuration catch block.
                param =
                    systemParameterManager.GetByKey(CYNOVIK.Libraries.Core.SystemParameterKeys.MessageProcessingTimerInterval);
            }
            catch(SqlException Ex) {
                // Most likely the configured connectionstring is faulty, unable to contact database or insufficient permissions!
                throw new ConfigurationErrorsException("Could not connect and retrieve data from Gallerel Config Database, check connectionString and permissions.", Ex);
            }
            if (param == null ||
                !double.TryParse(param.Value, out messageProcessingTimerInterval)) {

                throw new ArgumentException("Message processing timer interval value is not of a valid Double data type.");
            }
        }

        internal void StartWorkerThreads(double cleanUpTimerInterval,
                double messageProcessingTimerInterval, bool firstStart) {


            WorkItem currentWorkitem =
                new CreateDatabaseWorkItem(VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(createLogDatabaseTimerInterval),
                    _currentUser, ref _settings);
            workItemController.AddWorkItem(currentWorkitem);

            if (firstStart) {
                // Start, then wait on CompletedRun, so that the first database-creation pass
                // finishes before anything that depends on the log database is created.
                currentWorkitem.Start(true);
                currentWorkitem.CompletedRun.WaitOne();
                // A failure recorded by the work item is not raised on this thread by itself, so
                // it is rethrown here to stop the start-up.
                if (((CreateDatabaseWorkItem)currentWorkitem).CriticalErrorExeption != null) {
                    throw ((CreateDatabaseWorkItem)currentWorkitem).CriticalErrorExeption;
                }
            }

            /* Clear at each start / restart! */
            _processingPlugins.Clear();

            currentWorkitem = new PluginCheckerWorkerItem((int)checkForChangesInterval,
               _currentUser, ref _settings, ref _processingPlugins);

            workItemController.AddWorkItem(currentWorkitem);
            // The plugin checker finishes one run before the processing items are built, so
            // _processingPlugins is already filled when they start.
            currentWorkitem.Start(true);
            currentWorkitem.CompletedRun.WaitOne();

            currentWorkitem =
                new MessageProcessingActiveWorkItem(
                    messageProcessingTimerInterval,
                    _currentUser, ref _settings, ref _processingPlugins);
            workItemController.AddWorkItem(currentWorkitem);

            WorkItem historicalWorkItem =
                new MessageProcessingHistoricalWorkItem(
                    (messageProcessingTimerInterval * 4),
                    _currentUser, ref _settings, ref _processingPlugins);
            workItemController.AddWorkItem(historicalWorkItem);

            WorkItem cleanUpWorkitem =
                new DatabaseCleanupWorkItem(cleanUpTimerInterval,
                    _currentUser, ref _settings);
            workItemController.AddWorkItem(cleanUpWorkitem);

            WorkItem shrinkDatabase =
                new DatabaseShrinkWorkItem(VALRITO.Libraries.Common.Time.TimeHelper.SecondsToMilliseconds(5),
                    _currentUser, ref _settings);
            workItemController.AddWorkItem(shrinkDatabase);

            // Every work item added above starts here, and the database-creation and
            // plugin-checker items that were already started also receive StartAll.
            workItemController.StartAll();

            ((ExtendedServiceSettings)_settings).WorkItemController = workItemController;
        }

        private void InternalStart(ServiceApi serviceApi) {
            StartWebServiceHost(typeof(ServiceApi), serviceApi);
        }

        public void Stop() {
            // The host is closed and cleared before the work items are stopped, and the null check
            // makes a second Stop skip the close.
            if (_webServiceHost != null) {
                _webServiceHost.Close();
                _webServiceHost = null;
            }
            workItemController.StopAll();
        }
    }
}
