/*
 * Processes logged events in every non-active, writable log database, newest first, and recounts
 * their events at most once every six hours. The constructor reads the batch size and the
 * retention defaults from system parameters once. Each Run lists the databases and builds one
 * RepositoryBindingHelper and one EventProcessingHelper. It then passes each database in turn to
 * the helper, with this work item, the logger, the plugin list and the archive search-field cache
 * key. The count timestamp moves forward only after the loop, so one counting run covers all
 * databases. Nothing runs while the serial key is invalid.
 */
namespace Gallerel.Service.LoggingService.WorkItems
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using Helpers;
    using VALRITO.Libraries.Common.Sql;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using CYNOVIK.Libraries.Core;
    using CYNOVIK.Libraries.DAL.Config;
    using CYNOVIK.Libraries.Model.Api.v4.LogDatabaseReport;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Model.Config.Interfaces;
    using CYNOVIK.Libraries.Model.Config.SystemParameters;
    using CYNOVIK.Libraries.Model.Log;
    using CYNOVIK.Libraries.Model.Log.Search;
    using CYNOVIK.Libraries.Plugins;
    using CYNOVIK.Libraries.Service;
    using CYNOVIK.Libraries.Service.Contracts;
    using CYNOVIK.Libraries.Utils;
    using CYNOVIK.Libraries.Utils.Helpers;
    using log4net;
    using Models;
    using Newtonsoft.Json;

    internal class EventProcessingArchiveDatabaseWorkItem : IMWorkItem
    {
        private static readonly ILog _log = LogManager.GetLogger("EventProcessingActiveDatabaseWorkItem");
        /// <summary>
        /// Set only by GetSystemParameters in the constructor and reused unchanged by every Run.
        /// </summary>
        private int batchSize;
        private int daysToKeepMessageEventsDefault;
        private int daysToKeepMessageDataDefault;
        private int daysToKeepMessageContextDefault;
        private List<ProcessingPlugin> _processingPlugins;
        private IServiceSettings _settings;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Run counts every archive database.
        /// </summary>
        private DateTime lastCountEventCheck;

        internal EventProcessingArchiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "EventProcessingArchiveDatabaseWorkItem";
            this._settings = settings;
            this._processingPlugins = processingPlugins;

            this.lastCountEventCheck = DateTime.MinValue;

            EventProcessingHelper.GetSystemParameters(
                auditManager,
                systemParameterManager,
                out this.batchSize,
                out this.daysToKeepMessageEventsDefault,
                out this.daysToKeepMessageDataDefault,
                out this.daysToKeepMessageContextDefault);
        }

        protected override void Run()
        {
            if (!this.IsSerialKeyValid)
            {
                return;
            }

            // The cast needs the injected settings to be an ExtendedServiceSettings; any other
            // implementation throws InvalidCastException.
            var cacheKey = ((ExtendedServiceSettings)this._settings).CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase;
            
            LogDatabases logDatabasesRepository = new LogDatabases(this._settings.ConnectionString, this.CurrentUser);

            _log.Info("Run processing of events in archive database");

            // Read-only databases are left out, and sorting by StartDate descending handles the
            // most recent archives first within a run.
            var logDatabases = logDatabasesRepository.SelectAllNoneActive(includeReadOnly: false).OrderByDescending(lt => lt.StartDate).ToList();

            // Make sure our repository is up to date with Interfaces and Endpoints
            RepositoryBindingHelper repositoryBindingHelper = new RepositoryBindingHelper(ref this._settings, this.CurrentUser);
            
            EventProcessingHelper eventProcessingHelper = new EventProcessingHelper(
                ref this._settings,
                this.CurrentUser,
                isTest: false,
                repositoryBindingHelper: repositoryBindingHelper,
                batchSize: this.batchSize,
                daysToKeepMessageEventsDefault: this.daysToKeepMessageEventsDefault,
                daysToKeepMessageDataDefault: this.daysToKeepMessageDataDefault,
                daysToKeepMessageContextDefault: daysToKeepMessageContextDefault);

            // Tracks whether any database was counted. The timestamp moves only in that case, so
            // with an empty list it stays unchanged and the next run tries again.
            bool countedEvents = false;
            foreach (var logDatabase in logDatabases)
            {
                eventProcessingHelper.ProcessEventsInDatabase(logDatabase: logDatabase, workItem: this, log: _log, processingPlugins: this._processingPlugins, cacheKey: cacheKey);
              
                // lastCountEventCheck is not updated inside the loop, so once six hours have
                // passed, every database in this run is counted, not just the first. Example:
                // after a count at 00:00, a run at 07:00 counts all databases and stores 07:00
                // after the loop.
                if (this.lastCountEventCheck < DateTime.Now.AddHours(-6))
                {
                    countedEvents = true;
                    eventProcessingHelper.CountEventsInDatabase(logDatabase: logDatabase, workItem: this, log: _log);
                }
            }

            if (countedEvents)
            {
                this.lastCountEventCheck = DateTime.Now;
            }
        }
    }
}
