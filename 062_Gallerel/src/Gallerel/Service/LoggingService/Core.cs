/*
 * Core starts the logging service and stops it again. The constructor first reads two timer
 * intervals from system parameters. It then rewrites the stored logging artifact with the
 * configured endpoint address and a newly generated X-API key, starts the background work items,
 * and hosts ServiceApi as a web service. The work items and ServiceApi share _processingPlugins by
 * reference, and the plugin checker fills it before the event processing items are added. Stop
 * closes the host before stopping the work items.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Common.Time;
using VALRITO.Libraries.Service;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Core;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Core;
using log4net;
using CYNOVIK.Libraries.Model;
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using System.Collections.Generic;
using Gallerel.Service.LoggingService.WorkItems;
using Gallerel.Service.LoggingService.Models;
using CYNOVIK.Libraries.Model.Core;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.Artifacts;
using VALRITO.Models.Generic.Artifacts.Extentions;

namespace Gallerel.Service.LoggingService
{
    /// <summary>
    /// The base constructor receives the settings by reference, and the fields it provides
    /// (systemParameterManager, workItemController, _apiConnection, _settings) are used from here
    /// on.
    /// </summary>
    public class Core : IMWorkItemControllerServiceCore
    {
        private static readonly ILog _log = LogManager.GetLogger("Core");
        /// <summary>
        /// One list instance is handed by ref to ServiceApi and to the plugin-aware work items, so
        /// all of them see the contents the plugin checker writes.
        /// </summary>
        private List<Models.ProcessingPlugin> _processingPlugins = new List<Models.ProcessingPlugin>();

        /// <summary>
        /// Passed through TimeHelper.SecondsToMilliseconds before it reaches the work item.
        /// </summary>
        private int createLogDatabaseTimerInterval = 1800; //seconds between runs of the create active log database work item
        /// <summary>
        /// Already in milliseconds, so it goes straight to PluginCheckerWorkerItem without
        /// conversion.
        /// </summary>
        private int checkForChangesInterval = 60000; //milliseconds to check for new, updated or deleted plugins

        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            try
            {
                _log.Debug("Init");

                double cleanUpTimerInterval;
                double messageProcessingTimerInterval;
                // Reading the intervals comes first, so a bad value aborts startup before the
                // artifact parameter is rewritten or any thread is started.
                GetIntervals(out cleanUpTimerInterval, out messageProcessingTimerInterval);

                //Calculate Uri for LoggingService in case it has been upgraded to a new version folder
                SystemParameter productArtifactPathParameter = systemParameterManager.GetByKey(SystemParameterKeys.ProductArtifactsPath);
                Artifact logging = productArtifactPathParameter.Value.GetArtifactFromJsonString(CYNOVIK.Libraries.Model.Core.ArtifactTypes.LoggingService);
                logging.Uri = GetEndPointAddressByName("LoggingServiceEndPoint");

                //Setup XApiKeys
                _apiConnection = new ApiConnection(logging);
                // A new key is generated on every construction, written into the artifact, and
                // saved back into the same JSON parameter under a fresh sequential GUID, so
                // readers of the parameter get the key this instance uses.
                _apiConnection.GenerateNewXApiKey();
                logging.XApiKey = _apiConnection.XApiKey;
                productArtifactPathParameter.Value = productArtifactPathParameter.Value.SetArtifactToJsonString(logging);
                systemParameterManager.Save(productArtifactPathParameter, SequentialGuid.NewSequentialGuid());
                
                // Passing true makes startup block until the database work item's first run has
                // finished.
                StartWorkerThreads(cleanUpTimerInterval, messageProcessingTimerInterval, true);

                ServiceApi serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings, this, ref _processingPlugins);

                InternalStart(serviceApi);
            }
            catch (ConfigurationErrorsException ex)
            {
                // This catches the ConfigurationErrorsException that GetIntervals raises when its
                // second lookup hits a SqlException; unlike the general branch, it writes nothing
                // to the event log.
                _log.Error("ConfigurationErrorsException", ex);
                throw ex;
            }
            catch (Exception ex)
            {
                _log.Error("Exception during start of core", ex);
                // The full exception text goes to the Windows event log under the service name as
                // source, and the bare throw keeps the original stack trace.
                EventLog applicationLog = new EventLog { Source = _settings.ServiceName };
                applicationLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                throw;
            }
         }

        /// <summary>
        /// Both intervals must be present and parse as doubles, otherwise ArgumentException is
        /// thrown; a stored "30000" becomes 30000.0. A SqlException from the first lookup is not
        /// wrapped and reaches the constructor's general catch.
        /// </summary>
        internal void GetIntervals(out double cleanUpTimerInterval, out double messageProcessingTimerInterval)
        {
            SystemParameter sysParCleanUpTimerInterval;

            // get the clean up timer interval
            sysParCleanUpTimerInterval = systemParameterManager.GetByKey(SystemParameterKeys.CleanUpTimerInterval);
            if (sysParCleanUpTimerInterval == null || !double.TryParse(sysParCleanUpTimerInterval.Value, out cleanUpTimerInterval))
            {
                throw new ArgumentException("Delete old monitor events timer interval value is not a valid double.");
            }
            
            SystemParameter sysParMessageProcessingTimerInterval;
            try
            {
                sysParMessageProcessingTimerInterval = systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingTimerInterval);
            }
            catch (SqlException sqlEx)
            {
                // Only the second lookup wraps database failures, which routes them to the
                // constructor's configuration-error branch.
                throw new ConfigurationErrorsException("Could not connect and retrieve data from Gallerel Config Database, check connectionString and permissions.", sqlEx);
            }
            if (sysParMessageProcessingTimerInterval == null || !double.TryParse(sysParMessageProcessingTimerInterval.Value, out messageProcessingTimerInterval))
            {
                throw new ArgumentException("Message processing timer interval value is not of a valid Double data type.");
            }
        }
        
        /// <summary>
        /// The order matters: the database item runs first, then the plugin list is built, and only
        /// after that are the items that consume the plugins added; StartAll then starts everything
        /// together.
        /// </summary>
        internal void StartWorkerThreads(double cleanUpTimerInterval, double messageProcessingTimerInterval, bool firstStart)
        {
            //create and start first work item to see if CriticalError was thrown
            Gallerel.Service.LoggingService.WorkItems.CreateDatabaseWorkItem newDatabase1 = new Gallerel.Service.LoggingService.WorkItems.CreateDatabaseWorkItem(TimeHelper.SecondsToMilliseconds(createLogDatabaseTimerInterval), _currentUser, ref _settings);
            workItemController.AddWorkItem(newDatabase1, false);
            if (firstStart)
            {
                // On a first start the item is started and awaited here, so a critical error stops
                // startup before any plugin or processing work begins; otherwise it only starts
                // with StartAll.
                newDatabase1.Start(true);

                newDatabase1.CompletedRun.WaitOne();
                if (newDatabase1.CriticalErrorExeption != null)
                {
                    throw newDatabase1.CriticalErrorExeption;
                }
            }

            //run the first plugin check and wait for it to finish
            _processingPlugins.Clear();

            WorkItem pluginWorkItem = new PluginCheckerWorkerItem(checkForChangesInterval, _currentUser, ref _settings, ref _processingPlugins);
            workItemController.AddWorkItem(pluginWorkItem, false);
            pluginWorkItem.Start(true);

            // Blocking on CompletedRun ensures the event processing items are created only after
            // the shared list has been filled once.
            pluginWorkItem.CompletedRun.WaitOne();

            // create new event processing active database work item
            WorkItem eventProcessingActiveDatabaseWorkItem = new EventProcessingActiveDatabaseWorkItem(
                messageProcessingTimerInterval, _currentUser, ref _settings, ref _processingPlugins);
            workItemController.AddWorkItem(eventProcessingActiveDatabaseWorkItem, false);
            
            //create new event processing archive database work item
            WorkItem eventProcessingArchiveDatabaseWorkItem = new EventProcessingArchiveDatabaseWorkItem(
                messageProcessingTimerInterval * 10, _currentUser, ref _settings, ref _processingPlugins);
            workItemController.AddWorkItem(eventProcessingArchiveDatabaseWorkItem, false);

            // create new clean active database work item
            WorkItem cleanActiveDatabaseWorkItem = new CleanActiveDatabaseWorkItem(
                cleanUpTimerInterval, _currentUser, ref _settings);
            workItemController.AddWorkItem(cleanActiveDatabaseWorkItem, false);

            // create new clean archive database work item
            WorkItem cleanArchiveDatabaseWorkItem = new CleanArchiveDatabaseWorkItem(
                cleanUpTimerInterval, _currentUser, ref _settings);
            workItemController.AddWorkItem(cleanArchiveDatabaseWorkItem, false);

            // create new maintenance active database work item
            WorkItem maintenanceActiveDatabaseWorkItem = new MaintenanceActiveDatabaseWorkItem(
                TimeHelper.SecondsToMilliseconds(5), _currentUser, ref _settings);
            workItemController.AddWorkItem(maintenanceActiveDatabaseWorkItem, false);
            
            // create new maintenance archive database work item
            WorkItem maintenanceArchiveDatabaseWorkItem = new MaintenanceArchiveDatabaseWorkItem(
                TimeHelper.SecondsToMilliseconds(5), _currentUser, ref _settings);
            workItemController.AddWorkItem(maintenanceArchiveDatabaseWorkItem, false);

            // start work items
            workItemController.StartAll();
            ((ExtendedServiceSettings)_settings).WorkItemController = this.workItemController;
        }

        private void InternalStart(ServiceApi serviceApi)
        {
            //Initialize and open LoggingService
            StartWebServiceHost(typeof(ServiceApi), serviceApi);
        }

        /// <summary>
        /// Closing the host first stops new API requests before the work items stop, and nulling
        /// the field makes a repeated Stop skip the close.
        /// </summary>
        public void Stop()
        {
            if (_webServiceHost != null)
            {
                _webServiceHost.Close();
                _webServiceHost = null;
            }
            //Stop all WorkItems
            workItemController.StopAll();
        }
    }
}
