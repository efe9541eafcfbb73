/*
 * Drains pending log events from one log database in batches, enriches each event and marks it
 * processed. ProcessEventsInDatabase and CountEventsInDatabase repeat a batch while the previous
 * batch came back full. Each batch resets the per-run log point counters, handles its events one
 * by one, and then merges the counters into the database in a finally block. Full processing of an
 * event resolves its direction and message type, then collects search field values from context
 * keys and body plugins, checks them against the field data types, and writes them inside a
 * transaction. The instance keeps caches across batches: message type ids, search fields per
 * message type, and the last opened message body.
 */
namespace Gallerel.Service.LoggingService.Helpers
{
    using VALRITO.Libraries.Common.Data;
    using VALRITO.Libraries.Common.EDI;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using Models;
    using CYNOVIK.Libraries.Contracts.RestApi.Log;
    using CYNOVIK.Libraries.Core;
    using CYNOVIK.Libraries.Core.Helpers;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Model.Config.Interfaces;
    using CYNOVIK.Libraries.Model.Log;
    using CYNOVIK.Libraries.Model.Log.Interfaces;
    using CYNOVIK.Libraries.Model.Log.MessageProcessing;
    using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes;
    using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
    using CYNOVIK.Libraries.Utils.Helpers;
    using LazyCache;
    using log4net;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data.SqlTypes;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Transactions;
    using System.Xml;
    using DAL = CYNOVIK.Libraries.DAL;

    public partial class EventProcessingHelper
    {
        /// <summary>
        /// Service connection string taken from the settings. Every manager and data context built
        /// in the constructor uses it, and so do the contexts created per call later on (search
        /// fields, message types, comments, message contexts, fragmented body streams).
        /// </summary>
        private readonly string _connectionString;
        private readonly string _domainUser;
        /// <summary>
        /// Static, so that the static GetSystemParameters can log through the same logger as the
        /// instance methods.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger("EventProcessingHelper");

        /// <summary>
        /// Reader for the most recently opened message body. GetMessageStreamReader hands it out
        /// again when the same body is asked for, which lets message type detection, size
        /// calculation and every plugin read one body without opening it again.
        /// </summary>
        private StreamReader _cachedMessageBody;
        /// <summary>
        /// Identity of _cachedMessageBody, built as "MessageGUID-BodyId-LogDatabaseId". A cache hit
        /// needs this value to match exactly.
        /// </summary>
        private string _cachedMessageBodyId;

        /// <summary>
        /// Reads the batches of events to process or count from a given log database.
        /// </summary>
        private DAL.Log.MessageData messageDataContext;

        private AuditManager _auditManager;
        private LogAgentManager _logAgentManager;
        private EventManager _eventManager;
        private EndPointManager _endPointManager;
        private SystemParameterManager _systemParameterManager;

        private ExtendedServiceSettings _settings;

        /// <summary>
        /// When true, repository binding is skipped, plugin failures are not logged or audited, and
        /// some plugin extraction errors are rethrown as PluginExtractException instead of being
        /// turned into a warning state.
        /// </summary>
        private readonly bool _isTest;

        /// <summary>
        /// Cache of the search fields for each message type id, loaded on first use in
        /// ProcessMessage. It is replaced with an empty dictionary when a batch finds no events and
        /// whenever ClearMessageTypes runs, so configuration changes are read again.
        /// </summary>
        private Dictionary<int, IList<SearchField>> _searchFieldsForMessageTypeId;
        /// <summary>
        /// Log point aggregates for the current batch, keyed by (EndPointId, MessageTypeId).
        /// ProcessEvents and ProcessCountEvents create a new one before each batch,
        /// CountAndAddToMetrics fills it, and the finally block of each batch merges its values.
        /// </summary>
        private Dictionary<KeyValuePair<int, int>, LogPoint> _logPoints;
        /// <summary>
        /// Cache from message type name to message type id. It lets CreateMessageTypeIfNotExists
        /// skip the database once a name has been resolved, and ClearMessageTypes empties it.
        /// </summary>
        private Dictionary<string, int> _messageTypes;

        private DAL.Log.SearchFieldValues _searchFieldValuesContext;
        private DAL.Config.LogDatabases _logDatabasesContext;
        private DAL.Config.LogPoints _logPointsContext;

        private MessageManager _messageManager;
        private MessageDataManager _messageDataManager;

        /// <summary>
        /// Created lazily in CreateMessageTypeIfNotExists, the first time an event from a log agent
        /// accepted by IsLogAgentBizTalkLogAgent needs its message type resolved.
        /// </summary>
        private BizTalk.Helpers.MessageProcessingBizTalkHelper messageProcessingBizTalkHelper;

        /// <summary>
        /// Null when the short constructor is used. ProcessMessage checks for null, so repository
        /// binding never runs in that case.
        /// </summary>
        private readonly RepositoryBindingHelper _repositoryBindingHelper;

        /// <summary>
        /// Batch size passed to the select calls. It is also the loop condition: a batch that
        /// returns exactly this many events causes another batch at once.
        /// </summary>
        private readonly int _batchSize;
        private readonly int _daysToKeepMessageEventsDefault;
        private readonly int _daysToKeepMessageDataDefault;
        private readonly int _daysToKeepMessageContextDefault;

        private readonly LogPointMetricHelper _logPointMetricHelper;

        /// <summary>
        /// Holds the message type clear marker, the maximum body size, the EDI name template and
        /// the plugin expression lists. Each entry expires after one to five minutes.
        /// </summary>
        private readonly IAppCache _cache;

        /// <summary>
        /// Helper for expression tests (ServiceApi): no repository binding, batches or retention.
        /// </summary>
        public EventProcessingHelper(ref IServiceSettings settings, string domainUser, bool isTest)
            : this(ref settings, domainUser, isTest, null, 0, 0, 0, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventProcessingHelper" /> class.
        /// </summary>
        /// <param name="settings">Service settings</param>
        /// <param name="domainUser">Domain User</param>
        /// <param name="isTest">If true do not save data in products database</param>
        /// <param name="repositoryBindingHelper">Repository binding helper</param>
        /// <param name="batchSize">The processing batch size</param>
        /// <param name="daysToKeepMessageEventsDefault">Days to keep events (logs)</param>
        /// <param name="daysToKeepMessageDataDefault">Days to keep message bodies</param>
        /// <param name="daysToKeepMessageContextDefault">Days to keep Context values</param>
        public EventProcessingHelper(ref IServiceSettings settings, string domainUser, bool isTest, RepositoryBindingHelper repositoryBindingHelper, int batchSize, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, int daysToKeepMessageContextDefault)
        {
            // The cast throws InvalidCastException unless the settings object is an
            // ExtendedServiceSettings. The helper needs that type because it hands it on to the
            // message processing helper later.
            this._settings = (ExtendedServiceSettings)settings;
            this._isTest = isTest;

            // The application cache wraps the cache the cache manager returns for this connection
            // string. Every GetOrAdd call below goes through it.
            _cache = new CachingService(VALRITO.Libraries.Common.Cache.CacheManager.Instance.GetCache(_settings.ConnectionString));

            this._connectionString = settings.ConnectionString;
            this._domainUser = domainUser;

            this.messageDataContext = new DAL.Log.MessageData(this._connectionString, domainUser);

            this._auditManager = new AuditManager(this._connectionString, domainUser);
            this._logAgentManager = new LogAgentManager(this._connectionString, domainUser);
            this._eventManager = new EventManager(this._connectionString , domainUser);
            this._searchFieldValuesContext = new DAL.Log.SearchFieldValues(this._connectionString, this._domainUser);
            this._logPointsContext = new DAL.Config.LogPoints(this._connectionString, this._domainUser);
            this._messageManager = new MessageManager(_connectionString, this._domainUser);
            this._messageDataManager = new MessageDataManager(this._connectionString, this._domainUser);
            this._endPointManager = new EndPointManager(this._connectionString, this._domainUser);
            this._systemParameterManager = new SystemParameterManager(this._settings.ConnectionString, this._domainUser);
            this._logDatabasesContext = new DAL.Config.LogDatabases(this._settings.ConnectionString, domainUser);

            // The batch size and the three retention defaults are stored only for the two database
            // loops. The public ProcessEvents takes its own values as arguments.
            this._repositoryBindingHelper = repositoryBindingHelper;
            this._batchSize = batchSize;
            this._daysToKeepMessageEventsDefault = daysToKeepMessageEventsDefault;
            this._daysToKeepMessageDataDefault = daysToKeepMessageDataDefault;
            this._daysToKeepMessageContextDefault = daysToKeepMessageContextDefault;

            this._logPointMetricHelper = new LogPointMetricHelper(this._connectionString, this._domainUser);
        }

        /// <summary>
        /// Processes batches until a batch is smaller than _batchSize, the work item is stopping or
        /// exiting, or the log database is not available. For example, with a batch size of 500,
        /// runs that return 500 and then 120 events make two passes, and the loop ends after the
        /// 120.
        /// </summary>
        internal void ProcessEventsInDatabase(LogDatabase logDatabase, WorkItem workItem, ILog log, List<ProcessingPlugin> processingPlugins, string cacheKey)
        {
            int eventCount;
            do
            {
                // The stop check runs only between batches, so a batch that has started always
                // finishes, including the merge of its log points.
                if (workItem.State == WorkItemState.Stopping || workItem.State == WorkItemState.Exiting)
                    break;

                // Availability is checked before every batch. If the database is unavailable, the
                // loop ends with an error, and the events stay in the database for a later call.
                if (!this._logDatabasesContext.CheckAvailability(logDatabase))
                {
                    log.Error("Log database is not available and events cannot be processed " + logDatabase.DatabaseOnServerToString());
                    break;
                }

                eventCount = this.ProcessEvents(cacheKey, this._batchSize, this._daysToKeepMessageEventsDefault, this._daysToKeepMessageDataDefault, this._daysToKeepMessageContextDefault, processingPlugins, logDatabase);
                // Two forced full collections after every batch. Objects whose finalizers ran
                // during the first pass can then be reclaimed by the second.
                GC.Collect();
                GC.Collect();
                log.Info("Completed run processing of events - " + (eventCount > 0 ? "Found events to process" : "No more events to process"));
            } while (eventCount == this._batchSize); // Run full batches quickly!
        }

        /// <summary>
        /// Process events
        /// </summary>
        /// <param name="cacheKey">Cache key used to periodically clear cached message types</param>
        /// <param name="batchSize">Number of events to process in a batch/run</param>
        /// <param name="daysToKeepMessageEventsDefault">Days default to keep log data (events)</param>
        /// <param name="daysToKeepMessageDataDefault">Days default to keep log body (data)</param>
        /// <param name="daysToKeepMessageContextDefault">Days default to keep log context</param>
        /// <param name="processingPlugin">List of plugins</param>
        /// <param name="logDatabase">The log database to process events from</param>
        /// <returns>Number of processed events</returns>
        public int ProcessEvents(string cacheKey, int batchSize, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, int daysToKeepMessageContextDefault, List<ProcessingPlugin> processingPlugin, LogDatabase logDatabase)
        {
            // A fresh dictionary for each batch, so log point counts and first/last-seen times
            // cover only this batch's events before they are merged.
            _logPoints = new Dictionary<KeyValuePair<int, int>, LogPoint>();
            // GetOrAdd runs ClearMessageTypes only when the entry for cacheKey is missing or has
            // expired. The message type and search field caches are therefore emptied at most once
            // per five-minute window, and the cached true value itself is discarded.
            _ = _cache.GetOrAdd(cacheKey, () => this.ClearMessageTypes(), DateTimeOffset.Now.AddMinutes(5));

            // The caches can be null here on the first call, because nothing else creates them
            // before ProcessEvents or ProcessCountEvents runs.
            if (_searchFieldsForMessageTypeId == null)
            {
                _searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();
            }

            if (_messageTypes == null)
            {
                _messageTypes = new Dictionary<string, int>();
            }

            _log.Info($"Started to select messages to process from database [{logDatabase.Server}].[{logDatabase.Database}]");
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Returns a dictionary keyed by event. Only the values (EventToProcess) are used, and
            // Count decides both the return value and whether the caller runs another batch.
            var messages = this.messageDataContext.SelectMessagesToProcess(batchSize, logDatabase);

            if (messages.Count > 0)
            {
                _log.Info($"Started processing {messages.Count} messages from database [{logDatabase.Server}].[{logDatabase.Database}], took {stopwatch.ElapsedMilliseconds} milliseconds to get messages");

                stopwatch.Restart();
                var statistic = new MessageProcessingStatistic();
                // Start values chosen so the first event always replaces both: every real time is
                // later than MaxValue's opposite and earlier than MaxValue. The pair is used only
                // in the summary log line.
                var first = DateTimeOffset.MaxValue;
                var last = DateTimeOffset.MinValue;

                try
                {
                    foreach (var messageToProcess in messages)
                    {
                        // The comparison works on instants, and the UTC DateTime is stored back
                        // through the implicit conversion to DateTimeOffset. Events logged at
                        // 10:00+02:00 and 09:30Z therefore give first 08:00 and last 09:30 in UTC.
                        if (messageToProcess.Value.LogDateTime > last)
                        {
                            last = messageToProcess.Value.LogDateTime.UtcDateTime;
                        }

                        if (messageToProcess.Value.LogDateTime < first)
                        {
                            first = messageToProcess.Value.LogDateTime.UtcDateTime;
                        }

                        statistic.NumberOfItems++;
                        // ProcessMessage catches its own processing errors and reports them in
                        // NumberOfItemsFailed, so one bad event normally does not stop the batch.
                        // Its sizes and counts are summed into the batch statistic.
                        var messageStatistics = this.ProcessMessage(messageToProcess.Value, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault, processingPlugin);
                        statistic.TotalSize += messageStatistics.TotalSize;
                        statistic.NumberOfItemsFailed += messageStatistics.NumberOfItemsFailed;
                        statistic.TotalNumberOfSearchFieldValues += messageStatistics.TotalNumberOfSearchFieldValues;
                    }
                }
                catch
                {
                    // The exception is rethrown unchanged. The finally block below still merges
                    // the log points gathered before the failure.
                    throw;
                }
                finally
                {
                    // A failure to merge is only logged. It never replaces an exception that is
                    // already leaving the try block.
                    try
                    {
                        // Sends every aggregated log point to the database. The merged result and
                        // the in-memory dictionary both go to the metric helper, which finishes
                        // the metrics from them.
                        var resultLogPoints = this._logPointsContext.Merge(this._logPoints.Select(kv => kv.Value).ToList());
                        this._logPointMetricHelper.Complete(resultLogPoints, this._logPoints);
                    }
                    catch (Exception logpointMetricMergeException)
                    {
                        _log.Error("Failed to save metrics to database", logpointMetricMergeException);
                    }
                }

                stopwatch.Stop();

                _log.Info($"Processing of messages took {stopwatch.ElapsedMilliseconds} milliseconds [{logDatabase.Server}].[{logDatabase.Database}], Number of messages {statistic.NumberOfItems}, Total Size: {statistic.TotalSize}, Event time: {first} between {last}, Failed to process : {statistic.NumberOfItemsFailed}, Search Field Values Inserted: {statistic.TotalNumberOfSearchFieldValues}");

                // The full batch count is returned, including failed events, so failures do not by
                // themselves stop the loop in ProcessEventsInDatabase.
                return messages.Count;
            }

            // An empty batch is used as a moment to drop cached search field definitions, so the
            // next event of each message type reloads them.
            _searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>(); // Clear and pickup changes in product/system configuration
            _log.Info($"Found no messages to process in database [{logDatabase.Server}].[{logDatabase.Database}]");
            return 0;
        }

        /// <summary>
        /// Counting loop with the same stop rules as ProcessEventsInDatabase. Each batch only
        /// assigns message types and updates log point metrics; it does not extract search fields.
        /// </summary>
        internal void CountEventsInDatabase(LogDatabase logDatabase, WorkItem workItem, ILog log)
        {
            int eventCount;
            do
            {
                if (workItem.State == WorkItemState.Stopping || workItem.State == WorkItemState.Exiting)
                    break;

                if (!this._logDatabasesContext.CheckAvailability(logDatabase))
                {
                    log.Error("Log database is not available and events cannot be counted " + logDatabase.DatabaseOnServerToString());
                    break;
                }

                eventCount = this.ProcessCountEvents(this._batchSize, this._daysToKeepMessageEventsDefault, this._daysToKeepMessageDataDefault, this._daysToKeepMessageContextDefault, logDatabase);
                log.Info("Completed run processing of events to be counted - " + (eventCount > 0 ? " Found events to count" : "No more events to count"));

            } while (eventCount == this._batchSize); // Run full batches quickly!

            // The forced collections run once after the whole loop, not after every batch as in
            // ProcessEventsInDatabase.
            GC.Collect();
            GC.Collect();
        }

        /// <summary>
        /// Same batch shape as ProcessEvents, but each event goes through CountEvent. The search
        /// field cache is neither cleared nor used, and the message type cache is only created when
        /// null, never cleared on a timer here.
        /// </summary>
        internal int ProcessCountEvents(int batchSize, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, int daysToKeepMessageContextDefault, LogDatabase logDatabase)
        {
            _logPoints = new Dictionary<KeyValuePair<int, int>, LogPoint>();

            if (_messageTypes == null)
            {
                _messageTypes = new Dictionary<string, int>();
            }

            _log.Info($"Started to select events to be counted from database [{logDatabase.Server}].[{logDatabase.Database}]");
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var messages = this.messageDataContext.SelectEventsToBeCounted(batchSize, logDatabase);

            if (messages.Count > 0)
            {
                _log.Info($"Started counting {messages.Count} events from database [{logDatabase.Server}].[{logDatabase.Database}], took {stopwatch.ElapsedMilliseconds} milliseconds to get events");

                stopwatch.Restart();
                var statistic = new MessageProcessingStatistic();
                var first = DateTimeOffset.MaxValue;
                var last = DateTimeOffset.MinValue;

                try
                {
                    foreach (var messageToProcess in messages)
                    {
                        if (messageToProcess.Value.LogDateTime > last)
                        {
                            last = messageToProcess.Value.LogDateTime.UtcDateTime;
                        }

                        if (messageToProcess.Value.LogDateTime < first)
                        {
                            first = messageToProcess.Value.LogDateTime.UtcDateTime;
                        }

                        statistic.NumberOfItems++;
                        // The returned statistic is always empty and is discarded. CountEvent
                        // handles its own exceptions and records failures only in the event's
                        // processing state.
                        _ = this.CountEvent(messageToProcess.Value, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault);
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        var resultLogPoints = this._logPointsContext.Merge(this._logPoints.Select(kv => kv.Value).ToList());
                        this._logPointMetricHelper.Complete(resultLogPoints, this._logPoints);
                    }
                    catch (Exception logpointMetricMergeException)
                    {
                        _log.Error("Failed to save metrics to database", logpointMetricMergeException);
                    }
                }

                stopwatch.Stop();

                _log.Info($"Counting of events took {stopwatch.ElapsedMilliseconds} milliseconds [{logDatabase.Server}].[{logDatabase.Database}], Number of messages {statistic.NumberOfItems}, Event time: {first} between {last}");

                return messages.Count;
            }

            return 0;
        }

        /// <summary>
        /// Assigns a message type to an event and counts it in the batch's log points without
        /// reading its context. It then marks the event Completed, or CompletedWithFailure when
        /// anything throws.
        /// </summary>
        private MessageProcessingStatistic CountEvent(EventToProcess eventToProcess, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, int daysToKeepMessageContextDefault)
        {
            var result = new MessageProcessingStatistic();
            // Counting marks success as Completed, while full processing in ProcessMessage starts
            // from CompletedWithSuccess.
            var defaultContextPropertyValues = new DAL.Base.DefaultContextPropertyValues { ProcessingState = ProcessingState.Completed };

            try
            {
                var logAuditHelper = new LogAuditHelper("Logging Service", "Count Event", null);
                logAuditHelper.StartTimer();

                // Identify Message Type
                // Create and/or update mandatory context key values
                this.ProcessEventDirection(eventToProcess, null);

                // With a null context, only OriginalMessageTypeName, the optional body detection
                // and the log agent resolver can decide the type. CreateMessageTypeIfNotExists
                // returns 0 when it cannot resolve one.
                defaultContextPropertyValues.MessageTypeId = this.CreateMessageTypeIfNotExists(ref logAuditHelper, null, ref eventToProcess, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault);

                // The log point increment and the event update run inside one ambient transaction.
                // If UpdateProcessedEvent throws, Complete is never reached and the database
                // update is rolled back.
                using (var scope = new TransactionScope(TransactionScopeOption.Required))
                {
                    this.CountAndAddToMetrics(eventToProcess, defaultContextPropertyValues);

                    // Set Message to completed
                    this._eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
                    scope.Complete();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to count event in Log database [{eventToProcess.LogDatabase.Server}].[{eventToProcess.LogDatabase.Database}], EventId='{eventToProcess.EventId}', MessageGUID='{eventToProcess.MessageGUID}'", ex);
                // The fallback update runs outside the transaction. If it also fails, that is only
                // logged, and the event keeps its previous state in the database.
                try
                {
                    defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                    this._eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
                }
                catch (Exception updateException)
                {
                    _log.Error($"Failed to set processing state for EventId='{eventToProcess.EventId}'", updateException);
                }
            }

            // Always a new, empty statistic. Counting never fills sizes or failure counts.
            return result;
        }

        /// <summary>
        /// Used as the value factory for the five-minute cache entry in ProcessEvents. Returning
        /// true gives the cache a value to store, and the side effect empties both caches.
        /// </summary>
        private bool ClearMessageTypes()
        {
            this._searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>(); // Clear and pickup changes in product/system configuration
            this._messageTypes = new Dictionary<string, int>();
            return true;
        }

        /// <summary>
        /// Process and create data in new database
        /// </summary>
        /// <param name="eventToProcess">The event to process</param>
        /// <param name="daysToKeepMessageEventsDefault">Days default to keep log data (events)</param>
        /// <param name="daysToKeepMessageDataDefault">Days default to keep log body (data)</param>
        /// <param name="daysToKeepMessageContextDefault">Days default to keep log context</param>
        /// <param name="processingPlugin">List of plugins</param>
        protected virtual MessageProcessingStatistic ProcessMessage(EventToProcess eventToProcess, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, int daysToKeepMessageContextDefault, List<ProcessingPlugin> processingPlugin)
        {
            // Gathers the totals for this event. TotalSize is set only when the body size was
            // measured, NumberOfItemsFailed becomes 1 when the final state is CompletedWithFailure
            // or an exception occurs, and the search field value count comes from the insert.
            var result = new MessageProcessingStatistic();
            var logAuditHelper = new LogAuditHelper("Logging Service", "Process Message", null);
            logAuditHelper.StartTimer();

            // The state starts at CompletedWithSuccess. Later steps can only lower it, to
            // CompletedWithWarnings through SetCompletedWithWarnings or straight to
            // CompletedWithFailure.
            var defaultContextPropertyValues = new DAL.Base.DefaultContextPropertyValues { ProcessingState = ProcessingState.CompletedWithSuccess };

            try
            {
                global::System.Collections.Generic.IList<SearchField> searchFieldsForMessageType = new List<SearchField>();

                IDictionary<string, object> contextProperties = null;

                // Without stored context, direction is computed without context, and interchange
                // ids, log text, status and server name stay at their defaults.
                if (eventToProcess.ContextToProcess != null)
                {
                    // The stored context is decompressed (compressed or not, as the flag says) and
                    // cast to Dictionary<string, object>, which throws if it is another type.
                    // ProtectContextValues is then applied. Every later step, including saving the
                    // context again, works on the protected dictionary.
                    contextProperties = this._messageManager.ProtectContextValues(
                        (Dictionary<string, object>)CYNOVIK.Libraries.Packager.DecompressorFactory.Decompressor.DecompressContext(
                            eventToProcess.ContextToProcess.Context,
                            eventToProcess.ContextToProcess.IsCompressed));

                    // Called here with the context, so the exchange pattern and related properties
                    // can refine the direction before the message type is resolved.
                    this.ProcessEventDirection(eventToProcess, contextProperties);

                    // Get data from well known keys if they weren't passed to Settings already

                    // InterchangeId
                    if (eventToProcess.LocalInterchangeId == null || eventToProcess.LocalInterchangeId == Guid.Empty)
                    {
                        // Three interchange id keys are tried in order, and the next one is read
                        // only when the previous gave Guid.Empty. A value already on the event
                        // skips this block, which leaves InterchangeIdGuid at its default for the
                        // update.
                        defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(contextProperties, DefaultContextProperties.InterchangeID);
                        if (defaultContextPropertyValues.InterchangeIdGuid == Guid.Empty)
                        {
                            defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InterchangeID);
                            if (defaultContextPropertyValues.InterchangeIdGuid == Guid.Empty)
                            {
                                defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InterchangeIDFromBizTalk);
                            }
                        }

                        // Only a non-empty GUID is copied back to the event, so an event without
                        // any of the keys keeps its null or empty LocalInterchangeId.
                        if (defaultContextPropertyValues.InterchangeIdGuid != Guid.Empty)
                        {
                            eventToProcess.LocalInterchangeId = defaultContextPropertyValues.InterchangeIdGuid;
                        }
                    }

                    // Application Interchange Id
                    if (string.IsNullOrWhiteSpace(eventToProcess.ApplicationInterchangeId))
                    {
                        // Three keys are tried in order: the default property, the REST contract
                        // property, and finally a literal key. A whitespace-only value counts as
                        // missing.
                        defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.ApplicationInterchangeId);
                        if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
                        {
                            defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ApplicationInterchangeId);
                            
                            if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
                            {
                                defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(contextProperties, "IM.DefaultProperties/1.0#ApplicationInterchageId");
                            }
                        }

                        // As with the interchange id, the event is changed only when a non-blank
                        // value was found.
                        if (!string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
                        {
                            eventToProcess.ApplicationInterchangeId = defaultContextPropertyValues.ApplicationInterchangeId;
                        }
                    }

                    // Log text
                    defaultContextPropertyValues.LogText = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.LogText);

                    // Falls back to the REST contract key only when the first key gave null or
                    // whitespace.
                    if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.LogText))
                    {
                        defaultContextPropertyValues.LogText = DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.LogText);
                    }

                    // LogStatus
                    defaultContextPropertyValues.LogStatus = DataDictionary.GetLongValueFromDictionary(contextProperties, DefaultContextProperties.LogStatusId);

                    // Processing instance
                    defaultContextPropertyValues.ProcessingServerName = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.ProcessingServerName);
                    // Same two-key fallback as the log text, used for the processing server name.
                    if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ProcessingServerName))
                    {
                        defaultContextPropertyValues.ProcessingServerName = DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ProcessingServerName);
                    }
                }
                else
                {
                    // Direction without context can still add flags from the endpoint direction,
                    // for events whose log agent is accepted by IsLogAgentBizTalkLogAgent.
                    this.ProcessEventDirection(eventToProcess, null);
                }

                // Identify Message Type
                // Create and/or update mandatory context key values
                defaultContextPropertyValues.MessageTypeId = this.CreateMessageTypeIfNotExists(ref logAuditHelper, contextProperties, ref eventToProcess, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault);

                // Repository binding needs context values. It is skipped in test mode, when no
                // binding helper was given, and when the helper disallows binding;
                // AllowRepositoryBinding is compared with true, so a null value also skips it.
                if (contextProperties != null && !this._isTest)
                {
                    if (this._repositoryBindingHelper != null)
                    {
                        if (this._repositoryBindingHelper.AllowRepositoryBinding == true)
                        {
                           this._repositoryBindingHelper.RepositoryBinding(ref logAuditHelper, contextProperties, ref eventToProcess, defaultContextPropertyValues.MessageTypeId);
                        }
                    }
                }

                // Search fields are loaded once per message type id and kept until the cache is
                // cleared. A type id of 0, used when no type could be resolved, is cached like any
                // other id.
                if (!this._searchFieldsForMessageTypeId.ContainsKey(defaultContextPropertyValues.MessageTypeId))
                {
                    IList<SearchField> searchFields = new CYNOVIK.Libraries.DAL.Config.SearchFields(_connectionString, _domainUser).SelectForMessageType(defaultContextPropertyValues.MessageTypeId, false); //We have to exclude global search fields to be able to update keys like InterchangeID and ApplicationInterchangeID
                    this._searchFieldsForMessageTypeId.Add(defaultContextPropertyValues.MessageTypeId, searchFields);
                }

                // The list is shared by context extraction, plugin extraction and data type
                // verification. They must see the same fields, because VerifyAndUpdateDataTypes
                // looks up each collected field id in this list.
                searchFieldsForMessageType = this._searchFieldsForMessageTypeId[defaultContextPropertyValues.MessageTypeId];
                
                // Extract Search Fields from MessageContext
                var searchFieldValuesToInsert = this.ExtractSearchFieldValuesFromContextKey(ref logAuditHelper, searchFieldsForMessageType, eventToProcess, ref defaultContextPropertyValues, contextProperties);

                // The parameter is in megabytes and is multiplied to bytes, then cached for five
                // minutes. For example, "10" gives 10 × 1024 × 1024 = 10485760. A missing or
                // non-numeric parameter makes long.Parse or the lookup throw, and the outer catch
                // marks the event as failed.
                var maxBodySize = _cache.GetOrAdd<long>(SystemParameterKeys.MessageProcessingMaxBodySize, () => long.Parse(this._systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingMaxBodySize).Value) * 1024 * 1024, DateTimeOffset.Now.AddMinutes(5) );
                bool tooLarge = false;

                // An event without bodies gets a null TotalSize. GetAndUpdateBodySize then also
                // returns null, so no size is reported.
                if (eventToProcess.BodiesToProcess is null || eventToProcess.BodiesToProcess.Count == 0)
                {
                    eventToProcess.TotalSize = null;
                }
                else if (eventToProcess.TotalSize != null && eventToProcess.TotalSize > maxBodySize )
                {
                    // The stored size alone can mark the body too large. The body is then never
                    // opened, and plugins are skipped.
                    tooLarge = true;
                }

                // When the stored size is below the limit or unknown, the size is measured from
                // the bodies and written back to the event. The measured value is checked against
                // the limit again.
                if (!tooLarge)
                {
                    eventToProcess.TotalSize = this.GetAndUpdateBodySize(eventToProcess);

                    // Only a measured size reaches the statistic. A body rejected by its stored
                    // size adds nothing to TotalSize.
                    if (eventToProcess.TotalSize != null)
                        result.TotalSize = eventToProcess.TotalSize.Value;

                    // For example, a limit of 10485760 and a measured total of 12000000 bytes set
                    // tooLarge, even though the stored size said less.
                    if (eventToProcess.TotalSize != null && eventToProcess.TotalSize > maxBodySize)
                        tooLarge = true;
                }

                // Oversized bodies skip plugin extraction, but the values already taken from
                // context keys are still verified and inserted.
                if (!tooLarge)
                {
                    // Extract Search Field values from plugins
                    searchFieldValuesToInsert = this.GetSearchFieldValuesFromPlugins(ref logAuditHelper, searchFieldValuesToInsert, searchFieldsForMessageType, eventToProcess, ref defaultContextPropertyValues, processingPlugin, contextProperties);
                }

                // Verify data type from bodies - String vs integer vs date vs interval etc.
                searchFieldValuesToInsert = this.VerifyAndUpdateDataTypes(ref logAuditHelper, searchFieldsForMessageType, eventToProcess, ref defaultContextPropertyValues, searchFieldValuesToInsert);

                // The search field writes, the context save, the comment and the event update
                // share one ambient transaction, so a failure in any of them rolls all of them
                // back before the catch block marks the event.
                using (var scope = new TransactionScope())
                {
                    // An event already in state Failed has its existing search field values
                    // deleted and is not counted in the log point metrics. Every other event is
                    // counted under its endpoint and message type.
                    if (eventToProcess.ProcessingState == ProcessingState.Failed)
                    {
                        this._searchFieldValuesContext.Delete(eventToProcess);
                    }
                    else
                    {
                        this.CountAndAddToMetrics(eventToProcess, defaultContextPropertyValues);
                    }


                    // The insert runs only when there are values. Its return value becomes the
                    // statistic's count of inserted search field values.
                    if (searchFieldValuesToInsert != null && searchFieldValuesToInsert.Count > 0)
                    {
                        result.TotalNumberOfSearchFieldValues = this._searchFieldValuesContext.Insert(eventToProcess, searchFieldValuesToInsert);
                    }

                    // Save compressed context
                    if (contextProperties != null && eventToProcess.ContextToProcess != null && !eventToProcess.ContextToProcess.IsCompressed)
                    {
                        // Runs only when the context was stored uncompressed. The protected
                        // dictionary is then compressed and written back, so later reads get the
                        // compressed, protected form.
                        this.SaveCompressedContext(eventToProcess, contextProperties);
                    }

                    // A too-large event still gets its context values. It is audited as an error,
                    // gets a comment on the event, and ends as CompletedWithFailure.
                    if (tooLarge)
                    {
                        string logText = $"Ignored to process the event. The body is too large, {eventToProcess.LogDatabase.DatabaseOnServerToString()}, EventId='{eventToProcess.EventId}', MessageGUID='{eventToProcess.MessageGUID}', MessageTypeId ='{defaultContextPropertyValues.MessageTypeId}', OriginalMessageTypeName='{eventToProcess.OriginalMessageTypeName}', TotalSize={eventToProcess.TotalSize}";

                        _log.Error(logText);
                        _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Error));


                        // The comment goes to the event's own log database. LogDatabaseId.Value
                        // throws if that id is null.
                        var commentManager = new CommentManager(_connectionString, _domainUser);

                        var comment = new Comment()
                        {
                            Text = $"[Logging Service] Processing State for the event was set to failed since body size was bigger than the threshold of {maxBodySize / 1024 / 1024} MB",
                            EventId = eventToProcess.EventId,
                            Created = DateTimeOffset.Now
                        };

                        commentManager.Insert(comment, eventToProcess.LogDatabase.LogDatabaseId.Value);

                        defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                    }

                    // This counts any failure state reached so far, including failures set by
                    // plugin lookups, deleted expression types or timeouts, not only oversized
                    // bodies.
                    if (defaultContextPropertyValues.ProcessingState == ProcessingState.CompletedWithFailure)
                    {
                        result.NumberOfItemsFailed++;
                    }

                    // Set Message to processed
                    this._eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
                    // The event is marked processed in the same transaction as its search field
                    // values, so it is never left processed without its values or the reverse.
                    scope.Complete();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the steps above, including a rolled-back transaction, ends
                // here. The message type id in the text is 0 if the failure came before the type
                // was resolved.
                string logText = string.Format("Failed to process event in Log database [{0}].[{1}], EventId='{2}', MessageGUID='{3}', MessageTypeId ='{4}', OriginalMessageTypeName='{5}', TotalSize={6}, Error: {7}", eventToProcess.LogDatabase.Server, eventToProcess.LogDatabase.Database, eventToProcess.EventId, eventToProcess.MessageGUID, defaultContextPropertyValues.MessageTypeId, eventToProcess.OriginalMessageTypeName, eventToProcess.TotalSize, ex.Message);
                _log.Error(logText, ex);
                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Error));

                // Set Event to Failed
                defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                // This update runs outside the rolled-back transaction. If it throws as well, the
                // exception leaves ProcessMessage and reaches the batch loop.
                this._eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
                result.NumberOfItemsFailed++;
            }

            return result;
        }

        /// <summary>
        /// Adds one event to the batch's log point for its endpoint and message type, widening the
        /// first-seen and last-seen times. It then passes the log point to the metric helper for
        /// every event, new or existing.
        /// </summary>
        private void CountAndAddToMetrics(EventToProcess eventToProcess, DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues)
        {
            // Count metrics
            {
                LogPoint logPoint;

                // The key pairs EndPointId with the resolved message type id. EndPointId.Value
                // throws InvalidOperationException if the event has no endpoint, which callers
                // catch as an event failure.
                var logPointId = new KeyValuePair<int, int>(eventToProcess.EndPointId.Value, defaultContextPropertyValues.MessageTypeId);
                // The first event for a key creates the log point with count 1 and both times
                // equal to its own log time. Later events only widen the times and increment the
                // count.
                if (!_logPoints.ContainsKey(logPointId))
                {
                    // Create new LogPoint and add first-seen
                    logPoint = new LogPoint()
                    {
                        EndPoint = new EndPoint()
                        {
                            EndPointId = eventToProcess.EndPointId
                        },
                        MessageType = new MessageType()
                        {
                            MessageTypeId = defaultContextPropertyValues.MessageTypeId
                        },
                        Count = 1,
                        Metrics = _logPointMetricHelper.CreateMetrics(),
                        LastSeen = eventToProcess.LogDateTime.UtcDateTime,
                        FirstSeen = eventToProcess.LogDateTime.UtcDateTime
                    };

                    _logPoints.Add(logPointId, logPoint);
                }
                else
                {
                    // Later events update the log point in place, so there is one log point object
                    // per key in the batch.
                    logPoint = _logPoints[logPointId];

                    // Update last-seen timestamp
                    if (logPoint.LastSeen < eventToProcess.LogDateTime)
                    {
                        // For example, a log point spanning 08:00–09:00 and an event at 09:15 move
                        // LastSeen to 09:15 and leave FirstSeen unchanged.
                        logPoint.LastSeen = eventToProcess.LogDateTime.UtcDateTime;
                    }

                    if (logPoint.FirstSeen > eventToProcess.LogDateTime)
                    {
                        logPoint.FirstSeen = eventToProcess.LogDateTime.UtcDateTime;
                    }

                    // Add count to LogPoint
                    logPoint.Count += 1;
                }

                // Called for every counted event, so the metric helper sees each event and not
                // only each distinct log point.
                _logPointMetricHelper.Add(logPoint);
            }
        }

        /// <summary>
        /// Get event direction
        /// </summary>
        /// <param name="messageToProcess">The message the get direction for</param>
        /// <param name="contextProperties">Context properties</param>
        private void ProcessEventDirection(EventToProcess messageToProcess, IDictionary<string, object> contextProperties)
        {
            // Refines the event direction only when it is set and the log agent passes
            // IsLogAgentBizTalkLogAgent. Other events keep their direction unchanged.
            if (messageToProcess.EventDirection != null && this._logAgentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
            {
                EventDirection direction;
                // The stored flags are first reduced to plain In or Out, with In taking precedence
                // when both are set. Any other combination is kept as it is and can gain no extra
                // flags below, because every branch compares against In or Out.
                if (messageToProcess.EventDirection.Value.HasFlag(EventDirection.In))
                {
                    direction = EventDirection.In;
                }
                else if (messageToProcess.EventDirection.Value.HasFlag(EventDirection.Out))
                {
                    direction = EventDirection.Out;
                }
                else
                {
                    direction = messageToProcess.EventDirection.Value;
                }

                if (contextProperties != null)
                {
                    // The exchange pattern must be a non-empty integer string. Only the values 1,
                    // 3 and 4 change the direction, depending on the endpoint direction.
                    var msgExchangeForThisPart = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageExchangePattern");
                    int msgExchangeType;
                    if (!string.IsNullOrEmpty(msgExchangeForThisPart) && int.TryParse(msgExchangeForThisPart, out msgExchangeType))
                    {
                        // On send and address-derivation endpoints, pattern 1 adds ReceiveIn to In
                        // and ReceiveOut to Out.
                        if (messageToProcess.EndPointDirection == Direction.Send || messageToProcess.EndPointDirection == Direction.AddressDerivation)
                        {
                            if (direction == EventDirection.In && msgExchangeType == 1)
                            {
                                direction = direction | EventDirection.ReceiveIn;
                            }

                            if (direction == EventDirection.Out && msgExchangeType == 1)
                            {
                                direction = direction | EventDirection.ReceiveOut;
                            }
                        }
                        else if (messageToProcess.EndPointDirection == Direction.Receive || messageToProcess.EndPointDirection == Direction.HttpSoap)
                        {
                            // isOut is computed once from the reduced direction. Because that
                            // direction is plain In or Out at this point, only the Out flag can
                            // make it true.
                            bool isOut = direction.HasFlag(EventDirection.Out) || direction.HasFlag(EventDirection.UnknownOutgoing) || direction.HasFlag(EventDirection.SendOutgoing);
                            if (direction == EventDirection.In && msgExchangeType == 1)
                            {
                                // Callback from orchestration
                                direction = direction | EventDirection.UnknownOut;
                            }
                            else if (isOut && msgExchangeType == 3)
                            {
                                // Special case for Solicit-Response with uncorrelated responses. Out is used both for the request and the response.
                                var isSolicitResponse = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#IsSolicitResponse");
                                // With pattern 3 and an outgoing direction, the IsSolicitResponse
                                // property chooses between SendOut_SolicitResponse_Response and
                                // SendOut.
                                if (Strings.Compare(isSolicitResponse, "true", true))
                                {
                                    direction = direction | EventDirection.SendOut_SolicitResponse_Response;
                                }
                                else
                                {
                                    direction = direction | EventDirection.SendOut;
                                }
                            }
                            else if (direction == EventDirection.In && msgExchangeType == 4)
                            {
                                // With pattern 4 on an incoming event, an empty
                                // InterchangeSequenceNumber adds ReceiveIn_ReceivePipeline, and a
                                // present one adds UnknownOut.
                                var isInterchangeSequenceNumber = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeSequenceNumber");
                                if (string.IsNullOrEmpty(isInterchangeSequenceNumber))
                                {
                                    // Regular Receive Pipeline
                                    direction = direction | EventDirection.ReceiveIn_ReceivePipeline;
                                }
                                else
                                {
                                    // Request from orchestration
                                    direction = direction | EventDirection.UnknownOut;
                                }
                            }
                            else if (direction == EventDirection.Out && msgExchangeType == 4)
                            {
                                // Regular Receive Pipeline
                                direction = direction | EventDirection.ReceiveOut;
                            }
                        }

                        // The method returns here whenever the pattern was parsed, whatever the
                        // endpoint direction. A context without a numeric pattern skips this and
                        // reaches the final assignment with only the reduced In/Out value, because
                        // the endpoint rules below apply only when there is no context.
                        messageToProcess.EventDirection = direction;
                        return;
                    }
                }
                else
                {
                    // Without context, send endpoints add ReceiveIn or ReceiveOut, and receive
                    // endpoints add UnknownOut or SendOut. Other endpoint directions keep the
                    // reduced value.
                    if (messageToProcess.EndPointDirection == Direction.Send)
                    {
                        if (direction == EventDirection.In)
                        {
                            direction = direction | EventDirection.ReceiveIn;
                        }

                        if (direction == EventDirection.Out)
                        {
                            direction = direction | EventDirection.ReceiveOut;
                        }
                    }
                    else if (messageToProcess.EndPointDirection == Direction.Receive)
                    {
                        if (direction == EventDirection.In)
                        {
                            direction = direction | EventDirection.UnknownOut;
                        }

                        if (direction == EventDirection.Out)
                        {
                            direction = direction | EventDirection.SendOut;
                        }
                    }
                }

                // Stores the reduced or refined direction, for example In on a send endpoint
                // without context becomes In | ReceiveIn.
                messageToProcess.EventDirection = direction;
            }
        }

        /// <summary>
        /// Adds up the uncompressed length of every readable body. The stored size of a
        /// non-fragmented body is corrected in the database when it differs. The total is returned,
        /// or null when it is zero.
        /// </summary>
        private long? GetAndUpdateBodySize(EventToProcess messageToProcess)
        {
            long totalSize = 0;
            if (messageToProcess.BodiesToProcess != null)
            {
                foreach (var bodyToProcess in messageToProcess.BodiesToProcess)
                {
                    // A body that throws while being read or measured adds nothing to the total,
                    // and the other bodies are still measured.
                    try
                    {
                        // Goes through the single-body cache, so the reader opened here is the one
                        // message type detection and the plugins reuse later. A null reader (no
                        // body bytes) is skipped.
                        var messageStreamReader = this.GetMessageStreamReader(messageToProcess, bodyToProcess);

                        if (messageStreamReader != null)
                        {
                            Int64 length;

                            // check fragmented or not
                            if (bodyToProcess.IsFragmented)
                            {
                                try
                                {
                                    // For fragmented bodies the base stream length is tried first.
                                    // If the stream cannot report a length, the fragments are read
                                    // again through a new stream, and the character count of the
                                    // decoded text is used.
                                    length = messageStreamReader.BaseStream.Length;
                                }
                                catch
                                {
                                    using (var messageDataPartStream = new CYNOVIK.Libraries.Core.MessageDataPartStream(this._connectionString, messageToProcess.MessageGUID.Value, this._domainUser, messageToProcess.LogDatabase))
                                    using (var messageStreamReaderFrag = messageDataPartStream.GetMessageBodyStream())
                                    {
                                        length = messageStreamReaderFrag.ReadToEnd().Length;
                                    }
                                }
                            }
                            else
                            {
                                // The compressed bytes are decompressed a second time to find the
                                // stream type. A BizTalkMessagePartStream reports its uncompressed
                                // length directly, and any other stream is measured from the
                                // reader's base stream.
                                var decompressResult = CYNOVIK.Libraries.Packager.DecompressorFactory.Decompressor.DecompressMessageStream(bodyToProcess.Body.Value);

                                if (decompressResult.GetType() == typeof(DtaSpy.BizTalkMessagePartStream))
                                {
                                    length = ((DtaSpy.BizTalkMessagePartStream)decompressResult).UncompressedLength;
                                }
                                else
                                {
                                    length = messageStreamReader.BaseStream.Length;
                                }

                                // Only non-fragmented bodies have their stored size corrected. The
                                // update uses the message GUID and the body id in the event's log
                                // database.
                                if (bodyToProcess.Size != length)
                                {
                                    this._messageDataManager.Update(messageToProcess.LogDatabase, messageToProcess.MessageGUID.Value, bodyToProcess.BodyId, length);
                                }
                            }

                            // For example, bodies of 4000 and 6000 bytes give 10000. If both are
                            // unreadable, the total stays 0 and null is returned.
                            totalSize += length;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return totalSize > 0 ? (long?)totalSize : null;
        }

        /// <summary>
        /// Compresses the given context dictionary and overwrites the stored context of the event's
        /// message in its log database. ProcessMessage passes the protected dictionary, so the
        /// stored context ends up protected and compressed.
        /// </summary>
        private void SaveCompressedContext(EventToProcess messageToProcess, IDictionary<string, object> context)
        {
            CYNOVIK.Libraries.Packager.DTASpyCompressor compres = new CYNOVIK.Libraries.Packager.DTASpyCompressor();
            byte[] compressedContext = compres.CompressContext(context);

            var _messageContexts = new DAL.Log.MessageContexts(_connectionString, _domainUser);
            _messageContexts.Update(compressedContext, messageToProcess.MessageGUID.Value, messageToProcess.LogDatabase);
        }

        /// <summary>
        /// Get or create messageTypeId
        /// </summary>
        /// <param name="logAuditHelper">The log audit timer, timing whole log</param>
        /// <param name="contextProperties">Context values dictionary</param>
        /// <param name="messageToProcess">The event to process</param>
        /// <param name="daysToKeepMessageEventsDefault">Days default to keep log data (events)</param>
        /// <param name="daysToKeepMessageDataDefault">Days default to keep log body (data)</param>
        /// <param name="daysToKeepMessageContextDefault">Days default to keep log context</param>
        /// <returns>The message type id</returns>
        protected virtual int CreateMessageTypeIfNotExists(ref LogAuditHelper logAuditHelper, IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, int daysToKeepMessageContextDefault)
        {
            // The original type name is kept so the result can be compared with it. An event whose
            // resolved name equals its original name, and which already has a positive type id,
            // keeps that id without a lookup.
            var tempMessageTypeName = messageToProcess.OriginalMessageTypeName;

            try
            {
                var newMessageTypeName = tempMessageTypeName;
                string newMessageTypeText = null;

                if (contextProperties != null)
                {
                    // A text name in context takes precedence: the default key, then the REST
                    // contract key, then the key that carries the name taken from the log agent's
                    // own type. The first non-blank one becomes the new name.
                    newMessageTypeText = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeName);

                    if (string.IsNullOrWhiteSpace(newMessageTypeText))
                    {
                        newMessageTypeText = DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.MessageTypeName);
                    }

                    if (!string.IsNullOrWhiteSpace(newMessageTypeText))
                    {
                        newMessageTypeName = newMessageTypeText;
                    }
                    else
                    {
                        // This third key is read only after both text keys were blank. If it has a
                        // value, newMessageTypeText is set as well, so the body and log agent
                        // detection below is skipped.
                        newMessageTypeText = DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.MessageTypeNameFromBizTalk);

                        if (!string.IsNullOrWhiteSpace(newMessageTypeText))
                        {
                            newMessageTypeName = newMessageTypeText;
                        }
                    }
                }

                // Body detection and log agent resolution run only when no context key named the
                // type, or when there is no context at all.
                if (string.IsNullOrWhiteSpace(newMessageTypeText)) // If no text key is present, get from body or other BizTalk keys
                {
                    // Extract to namespace
                    var extractMessageTypeFromBodyText = string.Empty;
                    if (contextProperties != null)
                    {
                        extractMessageTypeFromBodyText = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeExtractFromBody);

                        if (string.IsNullOrWhiteSpace(extractMessageTypeFromBodyText))
                        {
                            extractMessageTypeFromBodyText = DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.MessageTypeExtractFromBody);
                        }
                    }

                    // The bodies are inspected only when a context flag parses as true with
                    // bool.TryParse. A missing flag, a null context or text such as "yes" leaves
                    // the name at the original type name.
                    if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0 && bool.TryParse(extractMessageTypeFromBodyText, out var extractFromBody) && extractFromBody)
                    {
                        foreach (var bodyToProcess in messageToProcess.BodiesToProcess)
                        {
                            // The first body that yields a name wins, and later bodies are not
                            // inspected.
                            if (this.GetMessageTypeName(ref messageToProcess, bodyToProcess, out var messageTypeNameString))
                            {
                                newMessageTypeName = messageTypeNameString;
                                break;
                            }
                        }
                    }

                    // Only for BizTalk...
                    if (this._logAgentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
                    {
                        // The helper is created once per instance and reused for every later event
                        // from such a log agent.
                        if (this.messageProcessingBizTalkHelper == null)
                        {
                            // A local of type IServiceSettings is needed because a ref argument
                            // must have exactly the parameter's type, and the field is typed
                            // ExtendedServiceSettings.
                            IServiceSettings localSettings = _settings;
                            this.messageProcessingBizTalkHelper = new BizTalk.Helpers.MessageProcessingBizTalkHelper(ref localSettings, _domainUser);
                        }

                        // The resolver receives the original name, the current candidate and the
                        // text value by ref. Its return value replaces the candidate whatever body
                        // detection chose.
                        newMessageTypeName = this.messageProcessingBizTalkHelper.ResolveMessageTypeFromBizTalk(contextProperties, ref messageToProcess, tempMessageTypeName, newMessageTypeName, ref newMessageTypeText);
                    }
                }

                // Add or update context
                if (string.IsNullOrWhiteSpace(newMessageTypeName))
                {
                    // With no name at all, an existing type id is kept, or 0 is returned, which
                    // ProcessMessage uses as an unresolved type.
                    if (messageToProcess.MessageTypeId != null)
                    {
                        return messageToProcess.MessageTypeId.Value;
                    }

                    return 0;
                }

                // The cache and database are bypassed only when the event already has a positive
                // type id and the resolved name is unchanged.
                if (messageToProcess.MessageTypeId != null && messageToProcess.MessageTypeId.Value > 0)
                {
                    if (newMessageTypeName == tempMessageTypeName)
                    {
                        // Everything is OK. Just continue using present Message Type Id. 
                        return messageToProcess.MessageTypeId.Value;
                    }
                }

                // A name is resolved against the database at most once until the cache is cleared.
                // Later events with the same name reuse the cached id.
                if (!this._messageTypes.ContainsKey(newMessageTypeName))
                {
                    // Creates the message type when it does not exist, with the three retention
                    // defaults and the audit correlation id, and returns its id either way.
                    var messageTypeId = new DAL.Config.MessageTypes(_connectionString, _domainUser).CreateIfNotExists(newMessageTypeName, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, daysToKeepMessageContextDefault, logAuditHelper.CorrelationId);
                    this._messageTypes.Add(newMessageTypeName, messageTypeId);
                }

                return this._messageTypes[newMessageTypeName];
            }
            catch (Exception ex)
            {
                // Any failure is logged and audited and 0 is returned, so the event continues
                // under type 0 instead of failing.
                var logText = $"Failed to create and/or identify Message Type for EventId='{messageToProcess.EventId}', MessageGUID='{messageToProcess.MessageGUID}', OriginalMessageTypeName='{messageToProcess.OriginalMessageTypeName}'.";

                _log.Error(logText, ex);
                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Error));

                return 0;
            }
        }

        /// <summary>
        /// Tries to name the message from one body, in order: XML root element, JSON "$schema"
        /// member, then EDIFACT UNH header. It returns true with the name from the first format
        /// that yields one. It also sets the IsProbablyXML or IsProbablyJSON flags on the event
        /// along the way.
        /// </summary>
        private bool GetMessageTypeName(ref EventToProcess messageToProcess, BodyToProcess bodyToProcess, out string messageTypeName)
        {
            messageTypeName = null;
            try
            {
                // ----------------------------------------------------
                // START of XML name
                string messageString;
                try
                {
                    // Ignoring DTDs lets documents with a DOCTYPE still be read. MoveToContent
                    // skips the declaration, comments and whitespace and stops on the root
                    // element, or throws when the text is not XML.
                    var xmlBody = new XmlTextReader(this.GetMessageStreamReader(messageToProcess, bodyToProcess))
                    {
                        DtdProcessing = DtdProcessing.Ignore
                    };

                    xmlBody.MoveToContent();
                    string ns = xmlBody.NamespaceURI;
                    // The name is namespace, "#" and local name, or just the local name without a
                    // namespace. For example, a root Order in namespace urn:orders gives
                    // "urn:orders#Order".
                    messageTypeName = string.Format("{0}{1}{2}", xmlBody.NamespaceURI, string.IsNullOrEmpty(ns) ? string.Empty : "#", xmlBody.LocalName);
                    messageToProcess.IsProbablyXML = true;
                    return true;
                }
                catch (Exception)
                {
                    // Ignore xml-problems and try with other messages checks...
                }

                // The whole body is read as text for the JSON and EDI checks. The cached reader is
                // rewound, so this reads from the start even after the XML attempt.
                messageString = this.GetMessageStreamReader(messageToProcess, bodyToProcess).ReadToEnd();

                // END of XML name
                // ----------------------------------------------------

                // ----------------------------------------------------
                // START of JSON name
                try
                {
                    // Look for Body member "$schema"

                    JToken jsonMessage = JToken.Parse(messageString);
                    // The JSON flag is set as soon as parsing succeeds, even when no "$schema"
                    // value is found and the EDI check runs next.
                    messageToProcess.IsProbablyJSON = true;

                    // Collects the "$schema" values, trims and de-duplicates them, and uses the
                    // first. A missing or empty value falls through to the EDI check.
                    var schemaNames = jsonMessage.SelectTokens(".$schema").Select(s => ((string)s).Trim()).Distinct();

                    var schemaName = schemaNames.FirstOrDefault();

                    if (!string.IsNullOrEmpty(schemaName))
                    {
                        messageTypeName = schemaName;
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Ignore json-problems and try with other messages checks...
                }

                // END of JSON name
                // ----------------------------------------------------

                // ----------------------------------------------------
                // START of EDI
                try
                {
                    try
                    {
                        string charset = "";
                        // When the text starts with a UNA segment, its first nine characters are
                        // passed to the parser as the separator characters. Otherwise an empty
                        // string is passed.
                        if (messageString.Length >= 9 && Strings.Compare(messageString.Substring(0, 3), "UNA") && messageString.Substring(0, 9).Length == 9)
                        {
                            charset = messageString.Substring(0, 9);
                        }

                        // A null lookup means no UNH header was found, and the method goes on to
                        // return false.
                        IDictionary<string, string> ediLookup = new EDIParser(charset).ParseEdifactUnhHeader(messageString);
                        if (ediLookup != null)
                        {
                            // The naming template is a system parameter cached for five minutes. A
                            // missing parameter makes the lookup throw, which the inner catch
                            // turns into "no EDI name".
                            var search = _cache.GetOrAdd(SystemParameterKeys.EDIMessageTypeParseString, () => _systemParameterManager.GetByKey(SystemParameterKeys.EDIMessageTypeParseString).Value, DateTimeOffset.Now.AddMinutes(5));

                            // Field names in the template are replaced by format indexes that
                            // match the argument order below. The longer name
                            // MessageTypeSubFunctionIdentification is replaced before MessageType
                            // so its prefix is not consumed. For example,
                            // "{MessageType}_{MessageVersionNumber}" becomes "{1}_{2}".
                            search = search
                                .Replace("MessageTypeSubFunctionIdentification", "7")
                                .Replace("MessageReferenceNumber", "0")
                                .Replace("MessageType", "1")
                                .Replace("MessageVersionNumber", "2")
                                .Replace("MessageReleaseNumber", "3")
                                .Replace("ControllingAgencyCoded", "4")
                                .Replace("AssociationAssignedCode", "5")
                                .Replace("CodeListDirectoryVersionNumber", "6");

                            // Every header field is read with the indexer, so a header missing any
                            // of the eight keys throws KeyNotFoundException, and the EDI check
                            // yields no name.
                            messageTypeName = string.Format(
                                search,
                                ediLookup["MessageReferenceNumber"],
                                ediLookup["MessageType"],
                                ediLookup["MessageVersionNumber"],
                                ediLookup["MessageReleaseNumber"],
                                ediLookup["ControllingAgencyCoded"],
                                ediLookup["AssociationAssignedCode"],
                                ediLookup["CodeListDirectoryVersionNumber"],
                                ediLookup["MessageTypeSubFunctionIdentification"]);

                            // An empty result from the template is treated as no match.
                            if (!string.IsNullOrEmpty(messageTypeName))
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore EDI-problems and try with other messages checks...
                    }

                    // END of EDI
                    // ----------------------------------------------------
                }
                catch (Exception ex)
                {
                    // Reached only if something outside the inner EDI try throws. Errors inside it
                    // are dropped silently.
                    _log.Error($"GetMessageTypeName: Failed to find Message Type. OriginalMessageType='{messageToProcess.OriginalMessageTypeName}', IsFragmented='{bodyToProcess.IsFragmented}', EventId='{messageToProcess.EventId}'.", ex);
                }
            }
            catch
            {
            }

            // False means no format yielded a name, and the caller moves on to the next body.
            return false;
        }

        /// <summary>
        /// Get search field/sub field Values
        /// </summary>
        /// <param name="logAuditHelper">The log audit timer, timing whole log</param>
        /// <param name="searchFields">The search field collections for message type</param>
        /// <param name="messageToProcess">The event to process</param>
        /// <param name="defaultContextPropertyValues">Mandatory keys from context</param>
        /// <param name="contextProperties">Context values</param>
        /// <returns>Keys and values</returns>
        protected virtual Dictionary<int, HashSet<string>> ExtractSearchFieldValuesFromContextKey(ref LogAuditHelper logAuditHelper, IList<SearchField> searchFields, EventToProcess messageToProcess, ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues, IDictionary<string, object> contextProperties)
        {
            // Keyed by search field id. Each set holds the distinct string values found for that
            // field, so duplicate values from several sources collapse into one.
            var valuesList = new Dictionary<int, HashSet<string>>(); // Id for Search Field groups

            // The expressions with expression type id 1 are used here, and each expression is read
            // as a context key name.
            var searchFieldsFromContext = this.GetSearchFieldExpressions(searchFields, 1, defaultContextPropertyValues.MessageTypeId);

            foreach (var searchFieldKey in searchFieldsFromContext)
            {
                try
                {
                    object valueFromDictionary = null;

                    // A value is used only if the key exists and its formatted text is not blank.
                    // For example, a null value formats as "" and is treated as missing.
                    if (contextProperties != null && contextProperties.TryGetValue(searchFieldKey.Expression, out valueFromDictionary) && !string.IsNullOrWhiteSpace(string.Format("{0}", valueFromDictionary)))
                    {
                        // Update with new value
                        if (valuesList.ContainsKey(searchFieldKey.SearchFieldId))
                        {
                            valuesList[searchFieldKey.SearchFieldId].Add(string.Format("{0}", valueFromDictionary));
                        }
                        else
                        {
                            valuesList.Add(searchFieldKey.SearchFieldId, new HashSet<string> { string.Format("{0}", valueFromDictionary) });
                        }
                    }
                    else
                    {
                        // A missing key lowers the state to warnings and is audited, but only for
                        // non-global expressions without SuppressWarnings. Suppressed ones are
                        // logged at Info level, and global ones are ignored.
                        if (!searchFieldKey.IsGlobal && !searchFieldKey.SuppressWarnings)
                        {
                            defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                            string logText = $"The context key '{searchFieldKey.Expression}' could not be found in within Context Values, SearchFieldId='{searchFieldKey.SearchFieldId}', EventId='{messageToProcess.EventId}'";
                            _log.Warn(logText);
                            _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Warning));
                        }
                        else if (!searchFieldKey.IsGlobal)
                        {
                            string logText = $"The context key '{searchFieldKey.Expression}' could not be found in within Context Values, SearchFieldId='{searchFieldKey.SearchFieldId}', EventId='{messageToProcess.EventId}'";
                            _log.Info(logText);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one key is recorded as a warning, and the remaining keys are
                    // still processed.
                    defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);
                    var logText = $"Failed to extract context key '{searchFieldKey.Expression}' from Context Values, SearchFieldId='{searchFieldKey.SearchFieldId}', EventId='{messageToProcess.EventId}', Error='{ex.Message}'";

                    _log.Error(logText, ex);
                    _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Error));
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Returns CompletedWithWarnings unless the state is already CompletedWithFailure, so a
        /// failure is never downgraded by a later warning.
        /// </summary>
        private ProcessingState SetCompletedWithWarnings(DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues)
        {
            if (defaultContextPropertyValues.ProcessingState != ProcessingState.CompletedWithFailure)
            {
                return ProcessingState.CompletedWithWarnings;
            }

            return defaultContextPropertyValues.ProcessingState;
        }

        /// <summary>
        /// Get search field/sub field Values from plugins
        /// </summary>
        /// <param name="logAuditHelper">The log audit timer, timing whole log</param>
        /// <param name="valuesList">List of Search Field(s) with already extracted values</param>
        /// <param name="searchFields">The search field collections for message type</param>
        /// <param name="messageToProcess">The event to process</param>
        /// <param name="defaultContextPropertyValues">Mandatory keys from context</param>
        /// <param name="processingPlugin">The plugins</param>
        /// <param name="contextProperties">Context values</param>
        /// <returns>Keys and values</returns>
        public Dictionary<int, HashSet<string>> GetSearchFieldValuesFromPlugins(ref LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, IList<SearchField> searchFields, EventToProcess messageToProcess, ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues, List<ProcessingPlugin> processingPlugin, IDictionary<string, object> contextProperties)
        {
            var messageTypeId = defaultContextPropertyValues.MessageTypeId;

            // Load SearchField Expression Types
            string cacheKey = $"GetSearchFieldExpressionsByMessageType_{messageTypeId}";
            // The expression list is cached per message type id for one minute. Within that
            // minute, the search fields and plugins from the first call are used, whatever later
            // calls pass.
            var pluginCollectionIdsForUdf = _cache.GetOrAdd(cacheKey, () => this.GetSearchFieldExpressionsByMessageType(searchFields, messageTypeId, processingPlugin),
                                                            DateTimeOffset.Now.AddMinutes(1));

            // Start processing bodies for each SearchField Expression Type only if at least one SearchField Expression Type is set to be used
            if (pluginCollectionIdsForUdf.Count > 0)
            {
                // Each body is run through every expression in turn. An event without bodies still
                // runs the expressions once with a null stream, so context-and-body plugins can
                // work from context alone.
                if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0)
                {
                    // Process one body at a time
                    foreach (var bodyToProcess in messageToProcess.BodiesToProcess)
                    {
                        // Uses the single-body cache, so a body already opened for sizing or type
                        // detection is reused and rewound.
                        StreamReader messageStream = this.GetMessageStreamReader(messageToProcess, bodyToProcess);
                        valuesList = this.ExtractSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList, messageToProcess, ref defaultContextPropertyValues, processingPlugin, pluginCollectionIdsForUdf, messageStream, contextProperties);
                    }
                }
                else
                {
                    // No body so pass a null-instance
                    valuesList = this.ExtractSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList, messageToProcess, ref defaultContextPropertyValues, processingPlugin, pluginCollectionIdsForUdf, null, contextProperties);
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Collects, for every plugin, the expressions of that plugin's expression type that apply
        /// to the message type. The list is in plugin order. SearchFieldExpressionTypeId.Value
        /// throws if a plugin has no type id.
        /// </summary>
        private List<SearchFieldExpression> GetSearchFieldExpressionsByMessageType(IList<SearchField> searchFields, int messageTypeId, List<ProcessingPlugin> pluginSearchFieldExpressionTypes)
        {
            var pluginCollectionIdsForUdf = new List<SearchFieldExpression>();

            foreach (ProcessingPlugin plugin in pluginSearchFieldExpressionTypes)
            {
                foreach (var searchFieldExpression in this.GetSearchFieldExpressions(searchFields, plugin.SearchFieldExpressionType.SearchFieldExpressionTypeId.Value, messageTypeId))
                {
                    pluginCollectionIdsForUdf.Add(searchFieldExpression);
                }
            }

            return pluginCollectionIdsForUdf;
        }

        /// <summary>
        /// Get search field/sub field Values from plugins
        /// </summary>
        /// <param name="logAuditHelper">The log audit timer, timing whole log</param>
        /// <param name="valuesList">List of Search Field(s) with already extracted values</param>
        /// <param name="messageToProcess">The event to process</param>
        /// <param name="defaultContextPropertyValues">Mandatory keys from context</param>
        /// <param name="processingPlugins">The plugins</param>
        /// <param name="pluginCollectionIdsForUdf">List of Search Fields and the plugin expressions</param>
        /// <param name="streamReader">The message</param>
        /// <param name="contextProperties">Context values</param>
        /// <returns>Keys and values</returns>
        public Dictionary<int, HashSet<string>> ExtractSearchFieldValuesFromPlugins(
            ref LogAuditHelper logAuditHelper,
            Dictionary<int, HashSet<string>> valuesList,
            EventToProcess messageToProcess,
            ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues,
            List<ProcessingPlugin> processingPlugins,
            List<SearchFieldExpression> pluginCollectionIdsForUdf,
            StreamReader streamReader,
            IDictionary<string, object> contextProperties)
        {
            // The body is copied into memory once per call, and each expression gets its own copy
            // below. A plugin that reads to the end, or closes its stream, therefore does not
            // affect the next one.
            using var memoryStream = new MemoryStream();

            if (streamReader != null)
            {
                // The base stream is rewound before copying and again afterwards, so the shared
                // cached reader can be read from the start by later callers.
                streamReader.BaseStream.Position = 0;
                streamReader.BaseStream.CopyTo(memoryStream);
                streamReader.BaseStream.Position = 0;
            }

            foreach (var searchFieldExpression in pluginCollectionIdsForUdf)
            {
                // The first loaded plugin whose expression type id matches is used. An unloaded or
                // absent plugin leads to the failure branch at the end of the loop.
                var pluginType = processingPlugins.FirstOrDefault(p => p.Loaded == true && p.SearchFieldExpressionType.SearchFieldExpressionTypeId.Value == searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId);

                if (pluginType is not null)
                {
                    try
                    {
                        // An expression type marked as deleted fails the event and is audited, and
                        // the next expression is processed.
                        if (searchFieldExpression.SearchFieldExpressionType.IsDeleted)
                        {
                            defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                            this._auditManager.Save($"Gallerel Logging Service: The Search Field Expression Type '{searchFieldExpression.SearchFieldExpressionType.Name}' with id '{searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId}' is marked as deleted!", LogAuditLevel.Error);
                            continue;
                        }

                        // Each expression gets a new memory stream holding the whole body,
                        // positioned at 0.
                        using (var messageStreamToPlugin = new MemoryStream())
                        {
                            MemoryStream messageStreamToPluginPerhaps = messageStreamToPlugin;

                            if (streamReader != null)
                            {
                                memoryStream.Position = 0;
                                memoryStream.CopyTo(messageStreamToPluginPerhaps);
                                messageStreamToPluginPerhaps.Position = 0;
                            }
                            else
                            {
                                // Without a body the plugin receives null instead of the empty
                                // memory stream.
                                messageStreamToPluginPerhaps = null;
                            }

                            var pluginBaseType = pluginType.Plugin.GetType();

                            // Dispatch depends on the plugin's immediate base type. A plugin whose
                            // direct base is none of the four known types gets no call and
                            // produces no values or warnings.
                            if(pluginBaseType.BaseType == typeof(CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldExpressionType))
                            {
                                // Single-value and multiple-values plugins need a body. Without
                                // one they are skipped silently.
                                if (streamReader != null)
                                {
                                    valuesList = this.GetValueFromSingleValuePlugin(ref logAuditHelper, valuesList, searchFieldExpression, pluginType.Plugin, messageStreamToPluginPerhaps, ref defaultContextPropertyValues);
                                }
                            }
                            else if (pluginBaseType.BaseType == typeof(SearchFieldMultipleValuesExpressionType))
                            {
                                if (streamReader != null)
                                {
                                    valuesList = this.GetValueFromMultipleValuesPlugin(ref logAuditHelper, valuesList, searchFieldExpression, pluginType.Plugin, messageStreamToPluginPerhaps, ref defaultContextPropertyValues);
                                }
                            }
                            else
                            {
                                // Prepare context values for use
                                KeyValuePair<string, object>[] contextPropertiesToPassToPlugin;
                                // The context is copied into an array and then into a new
                                // dictionary for each call. An empty dictionary is passed when
                                // there is no context, so plugins never receive null context.
                                if (contextProperties == null || contextProperties.Count == 0)
                                {
                                    contextPropertiesToPassToPlugin = new KeyValuePair<string, object>[] { };
                                }
                                else
                                {
                                    contextPropertiesToPassToPlugin = new KeyValuePair<string, object>[contextProperties.Count];
                                    contextProperties.CopyTo(contextPropertiesToPassToPlugin, 0);
                                }

                                if (pluginBaseType.BaseType == typeof(SearchFieldContextBodyExpressionType) || pluginBaseType.BaseType == typeof(SearchFieldContextBodyResolverExpressionType))
                                {
                                    // Plain context-body plugins and resolver plugins are called
                                    // the same way, with the context dictionary and the optional
                                    // body.
                                    valuesList = this.GetValueFromContextBodyPlugin(ref logAuditHelper, valuesList, pluginType.Plugin, searchFieldExpression, messageStreamToPluginPerhaps, contextPropertiesToPassToPlugin.ToDictionary(s => s.Key, s => s.Value), ref defaultContextPropertyValues);
                                }
                                else if (pluginBaseType.BaseType == typeof(SearchFieldContextBodyMultipleExpressionType))
                                {
                                    valuesList = this.GetValueFromContextBodyMultiplePlugin(ref logAuditHelper, valuesList, searchFieldExpression, pluginType.Plugin, messageStreamToPluginPerhaps, ref defaultContextPropertyValues, contextPropertiesToPassToPlugin.ToDictionary(s => s.Key, s => s.Value));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // In test mode a PluginExtractException is rethrown to the caller. Other
                        // exceptions fall through to the warning handling, which skips logging in
                        // test mode.
                        if (this._isTest && ex is PluginExtractException)
                        {
                            throw;
                        }

                        if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
                        {
                            defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);
                            if (!this._isTest)
                            {
                                string exceptionTest = $"Gallerel Logging Service: Failed to extract value during the processing of message from log server='{messageToProcess.LogDatabase.Server}'. Log database='{messageToProcess.LogDatabase.Database}'. MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. OriginalMessageTypeName='{messageToProcess.OriginalMessageTypeName}'. EventId='{messageToProcess.EventId}', MessageGUID='{messageToProcess.MessageGUID}'. SearchFieldExpressionId='{searchFieldExpression.SearchFieldId}', Plugin Name='{pluginType.Plugin.Name}', Plugin Guid={pluginType.Plugin.PluginGUID}' Exception details: {ex.ToString()}";

                                _log.Error(exceptionTest, ex);
                                this._auditManager.Save(exceptionTest, LogAuditLevel.Error);
                            }
                        }
                    }
                }
                else
                {
                    // No loaded plugin handles the expression's type, so the event is marked
                    // CompletedWithFailure and the error is logged and audited outside test mode.
                    defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                    if (!this._isTest)
                    {
                        string exceptionText = $"Gallerel Logging Service: Failed to extract value during the processing of message from log server='{messageToProcess.LogDatabase.Server}'. Log database='{messageToProcess.LogDatabase.Database}'. MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. OriginalMessageTypeName='{messageToProcess.OriginalMessageTypeName}'. EventId='{messageToProcess.EventId}', MessageGUID='{messageToProcess.MessageGUID}'. SearchFieldExpressionId='{searchFieldExpression.SearchFieldId}', Exception details: The plugin with id='{searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId}' is not available on the server.";

                        _log.Error(exceptionText);
                        this._auditManager.Save(exceptionText, LogAuditLevel.Error);
                    }
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Common signature for both plugin workers, so each can be started asynchronously with
        /// BeginInvoke and awaited with a timeout.
        /// </summary>
        private delegate object PluginWorkDelegate(
            ISearchFieldExpressionTypeBase plugin,
            string expression,
            IDictionary<string, object> contextPropertiesToPlugin,
            MemoryStream messageStreamToPlugin);

        /// <summary>
        /// The context argument is ignored, because multiple-values plugins read only the body. A
        /// plugin that does not implement the interface makes the cast null and the call throw.
        /// </summary>
        private List<string> DoWorkGetValueFromMultipleValuesPlugin(
            ISearchFieldExpressionTypeBase plugin,
            string expression,
            IDictionary<string, object> contextPropertiesToPlugin,
            MemoryStream messageStreamToPlugin)
        {
            return (plugin as ISearchFieldMultipleValuesExpressionType).ExtractValuesFromMessage(expression, messageStreamToPlugin);
        }

        /// <summary>
        /// Passes both context and body to the plugin, which returns a set of values.
        /// </summary>
        private HashSet<string> DoWorkGetValueFromContextBodyPlugin(
            ISearchFieldExpressionTypeBase plugin,
            string expression,
            IDictionary<string, object> contextPropertiesToPlugin,
            MemoryStream messageStreamToPlugin)
        {
            return (plugin as ISearchFieldContextBodyExpressionType).ExtractValuesFromEvent(expression, contextPropertiesToPlugin, messageStreamToPlugin);
        }

        /// <summary>
        /// Context body plugins with several values per expression are called like the plain
        /// context body ones.
        /// </summary>
        private Dictionary<int, HashSet<string>> GetValueFromContextBodyMultiplePlugin(
            ref LogAuditHelper logAuditHelper,
            Dictionary<int, HashSet<string>> valuesList,
            SearchFieldExpression searchFieldExpression,
            ISearchFieldExpressionTypeBase plugin,
            MemoryStream messageStreamToPlugin,
            ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues,
            IDictionary<string, object> contextPropertiesToPlugin)
        {
            // Forwards to GetValueFromContextBodyPlugin with the arguments reordered, so both
            // plugin kinds share the timeout and warning handling.
            return this.GetValueFromContextBodyPlugin(ref logAuditHelper, valuesList, plugin, searchFieldExpression, messageStreamToPlugin, contextPropertiesToPlugin, ref defaultContextPropertyValues);
        }

        private Dictionary<int, HashSet<string>> GetValueFromContextBodyPlugin(
            ref LogAuditHelper logAuditHelper,
            Dictionary<int, HashSet<string>> valuesList,
            ISearchFieldExpressionTypeBase plugin,
            SearchFieldExpression searchFieldExpression,
            MemoryStream messageStreamToPlugin,
            IDictionary<string, object> contextPropertiesToPlugin,
            ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues)
        {
            // Values stays null when the plugin fails or times out. The warning check below then
            // treats the expression as having produced nothing.
            HashSet<string> values = null;
            var extractedValues = 0;
            string pluginExtractExceptionText = string.Empty;

            // We use BeginInvoke to restrict to max 30 seconds and run extract in plugin

            try
            {
                var extractor = new PluginWorkDelegate(this.DoWorkGetValueFromContextBodyPlugin);
                // The extraction runs asynchronously, so the calling thread can stop waiting after
                // the time limit.
                IAsyncResult result = extractor.BeginInvoke(plugin, searchFieldExpression.Expression, contextPropertiesToPlugin, messageStreamToPlugin, null, null);

                if (!result.IsCompleted)
                {
                    // Waits up to 30 seconds. A call still running after that raises
                    // TimeoutException, which marks the event as failed.
                    result.AsyncWaitHandle.WaitOne(new TimeSpan(0, 0, 30), false);
                    if (!result.IsCompleted)
                    {
                        throw new TimeoutException("Timeout extracting data from plugin");
                    }
                }

                // EndInvoke returns the plugin's result, or rethrows an exception raised inside
                // the plugin, which the catch blocks below handle.
                values = (HashSet<string>)extractor.EndInvoke(result);
            }
            catch (PluginLoadReferenceException ex)
            {
                _log.Error($"Problem with plugin '{plugin.Name}'", ex);
                defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                pluginExtractExceptionText = ex.Message;
            }
            catch (TimeoutException ex)
            {
                defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                pluginExtractExceptionText = ex.Message;
            }
            catch (Exception ex)
            {
                // In test mode, unexpected plugin errors are wrapped in PluginExtractException so
                // ExtractSearchFieldValuesFromPlugins rethrows them. Outside test mode only the
                // message is kept for the warning.
                if (this._isTest)
                {
                    throw new PluginExtractException("Failed with GetValueFromContextBodyPlugin", ex);
                }
                else
                {
                    pluginExtractExceptionText = ex.Message;
                }
            }

            // Blank values are dropped, and the rest are merged into the field's set. Only
            // non-blank values count as extracted.
            if (values != null)
            {
                foreach (var expressionValue in values)
                {
                    if (!string.IsNullOrWhiteSpace(expressionValue))
                    {
                        if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
                        {
                            valuesList[searchFieldExpression.SearchFieldId].Add(expressionValue);
                        }
                        else
                        {
                            valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { expressionValue });
                        }

                        extractedValues++;
                    }
                }
            }

            // Check if there is a problem with extracting value from body
            if (extractedValues == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
            {
                // A non-global, unsuppressed expression that produced nothing, whether from an
                // empty result, a timeout or an error, lowers the state to warnings. A failure
                // state set above is kept.
                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                if (!this._isTest)
                {
                    // The error text is added as ", Error='…'" only when one was recorded, so a
                    // plain empty result logs without it.
                    pluginExtractExceptionText = !string.IsNullOrEmpty(pluginExtractExceptionText) ? $", Error='{pluginExtractExceptionText}'" : string.Empty;

                    var logText = $"No values were extracted using plugin '{plugin.Name}', Expression='{searchFieldExpression.Expression}', SearchFieldId='{searchFieldExpression.SearchFieldId}', MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. {pluginExtractExceptionText}";

                    _log.Warn(logText);
                    _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Warning));
                }
            }

            return valuesList;
        }

        private Dictionary<int, HashSet<string>> GetValueFromMultipleValuesPlugin(
            ref LogAuditHelper logAuditHelper,
            Dictionary<int, HashSet<string>> valuesList,
            SearchFieldExpression searchFieldExpression,
            ISearchFieldExpressionTypeBase plugin,
            MemoryStream messageStreamToPlugin,
            ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues)
        {
            // Same flow as GetValueFromContextBodyPlugin, but the worker receives no context. In
            // the general catch, the error message is stored before the test-mode rethrow.
            List<string> values = null;
            var extractedValues = 0;
            string pluginExtractExceptionText = string.Empty;

            // We use BeginInvoke to restrict to max 30 seconds and run extract in plugin

            try
            {
                var extractor = new PluginWorkDelegate(this.DoWorkGetValueFromMultipleValuesPlugin);
                // The context argument is null because this worker ignores it.
                IAsyncResult result = extractor.BeginInvoke(plugin, searchFieldExpression.Expression, null, messageStreamToPlugin, null, null);

                if (!result.IsCompleted)
                {
                    result.AsyncWaitHandle.WaitOne(new TimeSpan(0, 0, 30), false);
                    if (!result.IsCompleted)
                    {
                        throw new TimeoutException("Timeout extracting data from plugin");
                    }
                }

                values = (List<string>)extractor.EndInvoke(result);
            }
            catch (PluginLoadReferenceException ex)
            {
                _log.Error($"Problem with plugin '{plugin.Name}'", ex);
                defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                pluginExtractExceptionText = ex.Message;
            }
            catch (TimeoutException ex)
            {
                defaultContextPropertyValues.ProcessingState = ProcessingState.CompletedWithFailure;
                pluginExtractExceptionText = ex.Message;
            }
            catch (Exception ex)
            {
                pluginExtractExceptionText = ex.Message;

                if (this._isTest)
                {
                    throw new PluginExtractException("Failed with GetValueFromMultipleValuesPlugin", ex);
                }
            }

            if (values != null)
            {
                foreach (var expressionValue in values)
                {
                    if (!string.IsNullOrWhiteSpace(expressionValue))
                    {
                        if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
                        {
                            valuesList[searchFieldExpression.SearchFieldId].Add(expressionValue);
                        }
                        else
                        {
                            valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { expressionValue });
                        }

                        extractedValues++;
                    }
                }
            }

            // Check if there is a problem with extracting value from body
            if (extractedValues == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
            {
                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                if (!this._isTest)
                {
                    pluginExtractExceptionText = !string.IsNullOrWhiteSpace(pluginExtractExceptionText) ? $", Error='{pluginExtractExceptionText}'" : string.Empty;

                    var logText = $"No values were extracted using plugin '{plugin.Name}', Expression='{searchFieldExpression.Expression}', SearchFieldId='{searchFieldExpression.SearchFieldId}', MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. {pluginExtractExceptionText}";

                    _log.Warn(logText);
                    _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Warning));
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Runs func with a time limit and returns its result, or default(T) when it did not
        /// finish. The success flag from TryExecute is not returned.
        /// </summary>
        private static T Execute<T>(Func<T> func, int timeout)
        {
            T result;
            TryExecute(func, timeout, out result);
            return result;
        }

        /// <summary>
        /// Runs func on a new thread and waits up to timeout milliseconds. An unfinished thread is
        /// aborted, and result gets whatever value was captured by then, normally default(T).
        /// </summary>
        private static bool TryExecute<T>(Func<T> func, int timeout, out T result)
        {
            var perhapsValue = default(T);

            var thread = new global::System.Threading.Thread(() =>
            {
                perhapsValue = func();
            });

            thread.Start();
            // Join returns false when the thread is still running after the timeout.
            var completed = thread.Join(timeout);

            if (!completed)
                thread.Abort();

            result = perhapsValue;
            return completed;
        }

        private Dictionary<int, HashSet<string>> GetValueFromSingleValuePlugin(
            ref LogAuditHelper logAuditHelper,
            Dictionary<int, HashSet<string>> valuesList,
            SearchFieldExpression searchFieldExpression,
            ISearchFieldExpressionTypeBase plugin,
            MemoryStream messageStreamToPlugin,
            ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues)
        {
            // Calls the plugin directly, without the 30-second limit used for the other plugin
            // kinds. Exceptions propagate to the catch in ExtractSearchFieldValuesFromPlugins.
            var expressionValue = (plugin as ISearchFieldExpressionType).ExtractValueFromMessage(searchFieldExpression.Expression, messageStreamToPlugin);

            if (!string.IsNullOrWhiteSpace(expressionValue))
            {
                // Update with new value
                if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
                {
                    valuesList[searchFieldExpression.SearchFieldId].Add(expressionValue);
                }
                else
                {
                    valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string> { expressionValue });
                }
            }
            else
            {
                if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
                {
                    defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                    if (!this._isTest)
                    {
                        string logText = $"No value was extracted using plugin '{plugin.Name}', Expression='{searchFieldExpression.Expression}' SearchFieldId='{searchFieldExpression.SearchFieldId}'.";
                        _log.Warn(logText);
                        _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.Completed, LogAuditLevel.Warning));
                    }
                }
            }

            return valuesList;
        }

        /// <summary>
        /// Verify Search Fields and ensure they are compliance with data type
        /// </summary>
        /// <param name="logAuditHelper">The log audit timer, timing whole log</param>
        /// <param name="searchFields">The search field collections for message type</param>
        /// <param name="defaultContextPropertyValues">Mandatory keys from context</param>
        /// <param name="messageToProcess">The event to process</param>
        /// <param name="searchFieldValuesToInsert">Search Field and values to insert</param>
        /// <returns>Keys and values</returns>
        private Dictionary<int, HashSet<string>> VerifyAndUpdateDataTypes(ref LogAuditHelper logAuditHelper, IList<SearchField> searchFields, EventToProcess messageToProcess, ref DAL.Base.DefaultContextPropertyValues defaultContextPropertyValues, Dictionary<int, HashSet<string>> searchFieldValuesToInsert)
        {
            // Values to remove and values to replace are collected first and applied after the
            // loop. Changing the sets while enumerating them would throw
            // InvalidOperationException.
            var deleteHashSetOld = new Dictionary<int, HashSet<string>>();
            var replacSearchFieldValues = new Dictionary<int, ReplacSearchFieldValues>();
            SearchField lastSearchField = null;
            int searchFieldId = 0;
            // Each key must match a search field in searchFields. First throws
            // InvalidOperationException otherwise, which sends the event to ProcessMessage's
            // failure handling.
            foreach (var kvp in searchFieldValuesToInsert)
            {
                // The last matched field is reused while consecutive keys repeat, and otherwise it
                // is looked up again.
                if (lastSearchField == null || lastSearchField.SearchFieldId != kvp.Key)
                {
                    lastSearchField = searchFields.Where(sf => sf.SearchFieldId == kvp.Key).First();
                    searchFieldId = lastSearchField.SearchFieldId.Value;
                }

                // Every value of a field is checked against the field's single known data type.
                var knownSearchfieldDataTypes = lastSearchField.GetKnownSearchFieldDataType();

                foreach (var value in (HashSet<string>)kvp.Value)
                {
                    switch (knownSearchfieldDataTypes)
                    {
                        case KnownSearchFieldDataTypes.Integer:
                            // A value that does not parse as int is removed and lowers the state
                            // to warnings. For example, "12a" is removed, while "42" stays.
                            if (!int.TryParse(value, out _))
                            {
                                if (deleteHashSetOld.ContainsKey(searchFieldId))
                                {
                                    deleteHashSetOld[searchFieldId].Add(value);
                                }
                                else
                                {
                                    deleteHashSetOld.Add(searchFieldId, new HashSet<string> { value });
                                }

                                // Set processing state to completed with warnings
                                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                                string logText = $"Failed to extract value for Search Field '{lastSearchField.Name}', SearchFieldId='{lastSearchField.SearchFieldId}', EventId='{messageToProcess.EventId}', Value '{value}' is not an Integer";
                                _log.Warn(logText);
                                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
                            }

                            break;

                        case KnownSearchFieldDataTypes.Long:
                            // Same rule for long values. For example, "3000000000" fails int but
                            // passes here.
                            if (!long.TryParse(value, out _))
                            {
                                if (deleteHashSetOld.ContainsKey(searchFieldId))
                                {
                                    deleteHashSetOld[searchFieldId].Add(value);
                                }
                                else
                                {
                                    deleteHashSetOld.Add(searchFieldId, new HashSet<string> { value });
                                }

                                // Set processing state to completed with warnings
                                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                                string logText = $"Failed to extract value for Search Field '{lastSearchField.Name}', SearchFieldId='{lastSearchField.SearchFieldId}', EventId='{messageToProcess.EventId}', Value '{value}' is not an Long Integer";
                                _log.Warn(logText);
                                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
                            }

                            break;

                        case KnownSearchFieldDataTypes.Float:
                            float parseFloatValue; // dummy value
                            // Parsing uses the current culture. A value that parses and contains a
                            // comma is replaced by the same text with dots, so "1,5" is stored as
                            // "1.5".
                            if (float.TryParse(value, out parseFloatValue))
                            {
                                if (value.IndexOf(',') > -1) //convert invalid value (probably from xls-file)
                                {
                                    if (replacSearchFieldValues.ContainsKey(searchFieldId))
                                    {
                                        replacSearchFieldValues[searchFieldId].Old.Add(value);
                                        replacSearchFieldValues[searchFieldId].New.Add(value.Replace(',', '.'));
                                    }
                                    else
                                    {
                                        replacSearchFieldValues.Add(searchFieldId, new ReplacSearchFieldValues() { Old = new HashSet<string>() { value }, New = new HashSet<string>() { value.Replace(',', '.') } });
                                    }
                                }
                            }
                            else if (!float.TryParse(value.Replace('.', ','), out parseFloatValue))
                            {
                                // A value that fails parsing is tried once more with dots turned
                                // into commas. If that also fails, the value is removed with a
                                // warning; if it succeeds, the original text is kept unchanged.
                                if (deleteHashSetOld.ContainsKey(searchFieldId))
                                {
                                    deleteHashSetOld[searchFieldId].Add(value);
                                }
                                else
                                {
                                    deleteHashSetOld.Add(searchFieldId, new HashSet<string> { value });
                                }

                                // Set processing state to completed with warnings
                                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                                string logText = $"Failed to extract value for Search Field '{lastSearchField.Name}', SearchFieldId='{lastSearchField.SearchFieldId}', EventId='{messageToProcess.EventId}', Value '{value}' is not an Real number with 2 decimals";
                                _log.Warn(logText);
                                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
                            }

                            break;

                        case KnownSearchFieldDataTypes.GUID:
                            // Every parsable GUID is replaced with its standard lower-case
                            // hyphenated form. For example, "{ABCDEF01-…}" is stored without
                            // braces in lower case. A value already in that form is removed and
                            // added back unchanged.
                            if (Guid.TryParse(value, out Guid parseGuidValue))
                            {
                                if (replacSearchFieldValues.ContainsKey(searchFieldId))
                                {
                                    replacSearchFieldValues[searchFieldId].Old.Add(value);
                                    replacSearchFieldValues[searchFieldId].New.Add(parseGuidValue.ToString());
                                }
                                else
                                {
                                    replacSearchFieldValues.Add(searchFieldId, new ReplacSearchFieldValues() { Old = new HashSet<string>() { value }, New = new HashSet<string>() { parseGuidValue.ToString() } });
                                }
                            }
                            else
                            {
                                if (deleteHashSetOld.ContainsKey(searchFieldId))
                                {
                                    deleteHashSetOld[searchFieldId].Add(value);
                                }
                                else
                                {
                                    deleteHashSetOld.Add(searchFieldId, new HashSet<string> { value });
                                }

                                // Set processing state to completed with warnings
                                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                                string logText = $"Failed to extract value for Search Field '{lastSearchField.Name}', SearchFieldId='{lastSearchField.SearchFieldId}', EventId='{messageToProcess.EventId}', Value '{value}' is not an GUID";
                                _log.Warn(logText);
                                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
                            }

                            break;

                        case KnownSearchFieldDataTypes.Double:
                            double parseDoubleValue; // dummy value
                            // Doubles follow the same comma-to-dot rewrite and the same
                            // dot-to-comma second attempt as floats.
                            if (double.TryParse(value, out parseDoubleValue))
                            {
                                if (value.IndexOf(',') > -1) //convert invalid
                                {
                                    if (replacSearchFieldValues.ContainsKey(searchFieldId))
                                    {
                                        replacSearchFieldValues[searchFieldId].Old.Add(value);
                                        replacSearchFieldValues[searchFieldId].New.Add(value.Replace(',', '.'));
                                    }
                                    else
                                    {
                                        replacSearchFieldValues.Add(searchFieldId, new ReplacSearchFieldValues() { Old = new HashSet<string>() { value }, New = new HashSet<string>() { value.Replace(',', '.') } });
                                    }
                                }
                            }
                            else if (!double.TryParse(value.Replace('.', ','), out parseDoubleValue))
                            {
                                if (deleteHashSetOld.ContainsKey(searchFieldId))
                                {
                                    deleteHashSetOld[searchFieldId].Add(value);
                                }
                                else
                                {
                                    deleteHashSetOld.Add(searchFieldId, new HashSet<string> { value });
                                }

                                // Set processing state to completed with warnings
                                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                                string logText = $"Failed to extract value for Search Field '{lastSearchField.Name}', SearchFieldId='{lastSearchField.SearchFieldId}', EventId='{messageToProcess.EventId}', Value '{value}' is not of a Double Data Type";
                                _log.Warn(logText);
                                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
                            }

                            break;

                        case KnownSearchFieldDataTypes.DateTimeOffset:
                            // Dates must parse as DateTimeOffset in the current culture. Values
                            // that do not are removed with a warning, and valid ones are kept as
                            // written.
                            if (!DateTimeOffset.TryParse(value, out _))
                            {
                                if (deleteHashSetOld.ContainsKey(searchFieldId))
                                {
                                    deleteHashSetOld[searchFieldId].Add(value);
                                }
                                else
                                {
                                    deleteHashSetOld.Add(searchFieldId, new HashSet<string> { value });
                                }

                                // Set processing state to completed with warnings
                                defaultContextPropertyValues.ProcessingState = this.SetCompletedWithWarnings(defaultContextPropertyValues);

                                string logText = $"Failed to extract value for Search Field '{lastSearchField.Name}', SearchFieldId='{lastSearchField.SearchFieldId}', EventId='{messageToProcess.EventId}', Value '{value}' is not an Date time with offset";
                                _log.Warn(logText);
                                _auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
                            }

                            break;

                        // Fields without a known type accept any value, and their values are never
                        // rewritten or removed.
                        case KnownSearchFieldDataTypes.None:
                            // do nothing, accept value
                            break;
                    }
                }
            }

            // Removals run before replacements, so a value can be removed for one reason and
            // another value of the same field rewritten in the same call.
            foreach (var searchFieldIdHashSet in deleteHashSetOld)
            {
                searchFieldValuesToInsert[searchFieldIdHashSet.Key].ExceptWith(deleteHashSetOld[searchFieldIdHashSet.Key]);
            }

            foreach (var searchFieldIdHashSet in replacSearchFieldValues)
            {
                // The old text is removed first and the new one added afterwards, so a rewritten
                // value that equals an existing value simply merges with it.
                searchFieldValuesToInsert[searchFieldIdHashSet.Key].ExceptWith(replacSearchFieldValues[searchFieldIdHashSet.Key].Old);
                searchFieldValuesToInsert[searchFieldIdHashSet.Key].UnionWith(replacSearchFieldValues[searchFieldIdHashSet.Key].New);
            }

            return searchFieldValuesToInsert;
        }

        /// <summary>
        /// Get a Streamreader with the message based on whether it's fragmented or not
        /// </summary>
        /// <param name="messageToProcess">The message to get message from</param>
        /// <param name="bodyToProcess">The body to process</param>
        /// <returns>A streamreader for the message</returns>
        private StreamReader GetMessageStreamReader(EventToProcess messageToProcess, BodyToProcess bodyToProcess)
        {
            // The cache key combines message GUID, body id and log database id. The same body id
            // in another message or another log database counts as a different body.
            var cachedMessageBodyId = $"{messageToProcess.MessageGUID}-{bodyToProcess.BodyId}-{messageToProcess.LogDatabase.LogDatabaseId}";

            // A cached reader is reused only if its stream can still be read and sought. It is
            // rewound, and its buffered characters are discarded, so reading restarts at the first
            // byte.
            if (this._cachedMessageBody != null && string.Compare(this._cachedMessageBodyId, cachedMessageBodyId) == 0 && this._cachedMessageBody.BaseStream.CanRead && this._cachedMessageBody.BaseStream.CanSeek)
            {
                this._cachedMessageBody.BaseStream.Position = 0;
                this._cachedMessageBody.DiscardBufferedData();
                return this._cachedMessageBody;
            }

            StreamReader messageStreamReader;

            if (bodyToProcess.IsFragmented)
            {
                // A fragmented body is read through a stream over its stored parts, identified by
                // the message GUID in the event's log database.
                messageStreamReader = new CYNOVIK.Libraries.Core.MessageDataPartStream(this._connectionString, messageToProcess.MessageGUID.Value, this._domainUser, messageToProcess.LogDatabase).GetMessageBodyStream();
            }
            else
            {
                // A null or SQL-null body gives a null reader. Callers skip such bodies, or pass
                // no stream to plugins.
                if (bodyToProcess.Body == (SqlBinary)(byte[])null || bodyToProcess.Body.IsNull)
                {
                    messageStreamReader = null;
                }
                else
                {
                    messageStreamReader = CYNOVIK.Libraries.Packager.DecompressorFactory.Decompressor.DecompressMessageStreamReader(bodyToProcess.Body.Value);
                }
            }

            // The new reader replaces the cached one, even when it is null. The next request for a
            // different body opens a new reader.
            this._cachedMessageBodyId = cachedMessageBodyId;
            this._cachedMessageBody = messageStreamReader;

            return this._cachedMessageBody;
        }

        /// <summary>
        /// Select all searchkeys for processing
        /// </summary>
        /// <param name="searchFields">The search field collections for message type</param>
        /// <param name="searchFieldExpressionTypeId">Expression type Id</param>
        /// <param name="messageTypeId">The message type Id</param>
        /// <returns>A list of search keys</returns>
        protected virtual List<SearchFieldExpression> GetSearchFieldExpressions(IList<SearchField> searchFields, int searchFieldExpressionTypeId, int messageTypeId)
        {
            // Flattens all expressions of the given fields and keeps those of the requested
            // expression type that are global or linked to the message type. For example, an
            // expression linked only to type 7 is left out when the type id is 12, unless it is
            // global.
            return searchFields
                    .SelectMany(sf => sf.SearchFieldExpressions)
                    .Where(sfe => sfe.SearchFieldExpressionType.SearchFieldExpressionTypeId == searchFieldExpressionTypeId
                                  && (sfe.IsGlobal || sfe.MessageTypes.Any(mt => mt.MessageTypeId == messageTypeId))).ToList();
        }

        /// <summary>
        /// Reads the batch size and the three retention defaults from system parameters. A missing
        /// or non-integer value throws ArgumentException. A data or context retention longer than
        /// the event retention is only warned about and audited.
        /// </summary>
        internal static void GetSystemParameters(AuditManager auditManager, SystemParameterManager systemParameterManager, out int iBatchSize, out int iDaysToKeepMessageEventsDefault, out int iDaysToKeepMessageDataDefault, out int iDaysToKeepMessageContextDefault)
        {
            // Read System Parameters
            var systemParameter = systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingBatchSize);
            if (systemParameter is null || !int.TryParse(systemParameter.Value, out iBatchSize))
            {
                throw new ArgumentException("Gallerel Logging Service: Batch size value is not of a valid integer data type");
            }

            systemParameter = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageEventsDefault);
            if (systemParameter is null || !int.TryParse(systemParameter.Value, out iDaysToKeepMessageEventsDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageEventsDefault value is not of a valid integer data type");
            }

            systemParameter = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageDataDefault);
            if (systemParameter is null || !int.TryParse(systemParameter.Value, out iDaysToKeepMessageDataDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageDataDefault value is not of a valid integer data type");
            }

            systemParameter = systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageContextDefault);
            if (systemParameter is null || !int.TryParse(systemParameter.Value, out iDaysToKeepMessageContextDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageContextDefault value is not of a valid integer data type");
            }

            // For example, data kept 60 days and events kept 30 days gives a warning whose text
            // says bodies are deleted after 30 days anyway.
            if (iDaysToKeepMessageDataDefault > iDaysToKeepMessageEventsDefault)
            {
                var logAuditHelper = new CYNOVIK.Libraries.Utils.Helpers.LogAuditHelper("Logging Service", "Message Processing Worker", null);
                var logText = $"Invalid configuration detected. DaysToKeepMessageDataDefault ({iDaysToKeepMessageDataDefault}) is higher then DaysToKeepMessageEventsDefault ({iDaysToKeepMessageEventsDefault}). Message body data will anyway be deleted after {iDaysToKeepMessageEventsDefault} days.";
                _log.Warn(logText);
                auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
            }

            // Same check for context retention against event retention.
            if (iDaysToKeepMessageContextDefault > iDaysToKeepMessageEventsDefault)
            {
                var logAuditHelper = new CYNOVIK.Libraries.Utils.Helpers.LogAuditHelper("Logging Service", "Message Processing Worker", null);
                var logText = $"Invalid configuration detected. DaysToKeepMessageContextDefault ({iDaysToKeepMessageContextDefault}) is higher then DaysToKeepMessageEventsDefault ({iDaysToKeepMessageEventsDefault}). Message context data will anyway be deleted after {iDaysToKeepMessageEventsDefault} days.";
                _log.Warn(logText);
                auditManager.Save(logAuditHelper.CreateLog(logText, LogAuditStatus.StatusChanged, LogAuditLevel.Warning));
            }
        }

        /// <summary>
        /// Pairs the original texts of a field with their rewritten forms. The sets are references,
        /// so adding through a dictionary lookup changes the stored sets even though the struct
        /// itself is returned by value.
        /// </summary>
        private struct ReplacSearchFieldValues
        {
            public HashSet<string> Old;
            public HashSet<string> New;
        }
    }
}
