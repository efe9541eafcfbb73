/*
 * Processes logged events in the active log database on every run, and counts that database's
 * events at most once every five minutes. The constructor reads the batch size and the
 * retention-day defaults from system parameters once. Each Run looks up the current active
 * database and builds a new RepositoryBindingHelper and EventProcessingHelper from those stored
 * values and the shared settings. The helper then gets the database, this work item, the logger,
 * the plugin list and a search-field cache key. Nothing runs while the serial key is invalid.
 */
namespace Gallerel.Service.LoggingService.WorkItems
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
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

    internal class EventProcessingActiveDatabaseWorkItem : IMWorkItem
    {
        private static readonly ILog _log = LogManager.GetLogger("EventProcessingActiveDatabaseWorkItem");
        /// <summary>
        /// These four values are set only by GetSystemParameters in the constructor, and every Run
        /// reuses them, so a changed system parameter takes effect only in a new instance.
        /// </summary>
        private int batchSize;
        private int daysToKeepMessageEventsDefault;
        private int daysToKeepMessageDataDefault;
        private int daysToKeepMessageContextDefault;
        private List<ProcessingPlugin> _processingPlugins;
        private IServiceSettings _settings;
        /// <summary>
        /// Time of the last event count. Starting at DateTime.MinValue makes the first Run count at
        /// once.
        /// </summary>
        private DateTime lastCountEventCheck;

        internal EventProcessingActiveDatabaseWorkItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins)
            : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "EventProcessingActiveDatabaseWorkItem";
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
            // implementation throws InvalidCastException here.
            var cacheKey = ((ExtendedServiceSettings)this._settings).CacheKey_SearchFieldsInMessageTypes_ActiveDatabase;
            
            LogDatabasesManager logDatabasesManager = new LogDatabasesManager(this._settings.ConnectionString, this.CurrentUser);
            // Looked up on every run, so each run works on whichever database is active at that
            // moment.
            var logDatabase = logDatabasesManager.SelectActiveLogDatabase();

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

            _log.Info("Run processing of events in active database");

            eventProcessingHelper.ProcessEventsInDatabase(logDatabase: logDatabase, workItem: this, log: _log, processingPlugins: this._processingPlugins, cacheKey: cacheKey);
            
            // Limits counting to once per five minutes. Example: after a count at 10:00, a run at
            // 10:04 skips counting and a run at 10:06 counts. The timestamp is stored before
            // counting, so a count that throws still waits five minutes before the next try.
            if (this.lastCountEventCheck < DateTime.Now.AddMinutes(-5))
            {
                this.lastCountEventCheck = DateTime.Now;

                eventProcessingHelper.CountEventsInDatabase(logDatabase: logDatabase, workItem: this, log: _log);
            } 
        }
    }
}
