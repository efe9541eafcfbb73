/*
 * Exposes the logging service's REST operations: listing actions, testing and resolving search
 * field expressions against a supplied body and context, reindexing events or message types, and
 * switching maintenance mode. Most operations check authentication, build a Collection of Items
 * and return it through the base class response helpers, and the larger ones turn exceptions into
 * a 500 response. Expression tests first check the plugin folder system parameter, then run
 * extraction through EventProcessingHelper and the plugin list handed in at construction. Reindex
 * requests start background tasks that signal a shared wait handle, and the caller polls those
 * tasks for about 30 seconds. Maintenance mode stops or restarts the work items through the shared
 * ExtendedServiceSettings and Core.
 */
namespace Gallerel.Service.LoggingService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using VALRITO.Libraries.Api;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems;
    using CYNOVIK.Libraries.Model.Api.v2;
    using VALRITO.Models.Generic.Mustache.Actions;
    using CYNOVIK.Libraries.Contracts;
    using CYNOVIK.Libraries.Contracts.RestApi;
    using CYNOVIK.Libraries.Contracts.ServiceContracts;
    using CYNOVIK.Libraries.Core;
    using CYNOVIK.Libraries.DAL.Base;
    using CYNOVIK.Libraries.Model.Api.v1_0;
    using CYNOVIK.Libraries.Model.Api.v4.SearchFieldExpressions;
    using CYNOVIK.Libraries.Model.Config;
    using CYNOVIK.Libraries.Model.Config.Interfaces;
    using CYNOVIK.Libraries.Model.Log.MessageProcessing;
    using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
    using CYNOVIK.Libraries.Service.Contracts;
    using CYNOVIK.Libraries.Utils.Helpers;
    using VALRITO.Libraries.Common.Generic;
    using CYNOVIK.Libraries.Contracts.RestApi.Log;
    using Gallerel.Service.LoggingService.Contracts;
    using Gallerel.Service.LoggingService.Helpers;
    using Gallerel.Service.LoggingService.Models;
    using ServiceApiBase = CYNOVIK.Libraries.Service.Contracts.ServiceApiBase;

    public class ServiceApi : ServiceApiBase, ILoggingService
    {
        /// <summary>
        /// Used by both expression endpoints to read the plugin folder system parameter; created
        /// once per instance from the service connection string and the current user.
        /// </summary>
        private SystemParameterManager systemParameterManager;
        private AuditManager auditManager;

        /// <summary>
        /// Kept so MaintenanceMode can read the polling intervals and start the worker threads
        /// again when leaving maintenance mode.
        /// </summary>
        private Core _core;
        /// <summary>
        /// Shared service settings. Several methods cast them to ExtendedServiceSettings for the
        /// cache keys, the work item controller and the maintenance flag. Settings of another type
        /// make those calls throw an InvalidCastException, which the catch blocks return as a 500.
        /// </summary>
        private IServiceSettings _settings;
        /// <summary>
        /// Plugins supplied by the caller. The expression endpoints search this list by
        /// SearchFieldExpressionTypeId and hand the whole list to the extraction helper.
        /// </summary>
        private List<ProcessingPlugin> _processingPlugins;

        /// <summary>
        /// Passes the runtime type of core to the base class. The settings are stored before the
        /// managers are created because both managers read _settings.ConnectionString.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser,
            ref IServiceSettings settings, Core core, ref List<ProcessingPlugin> processingPlugins) : base(version,
            ref apiConnection, currentUser, ref settings, core.GetType())
        {
            _settings = settings;
            _core = core;
            _processingPlugins = processingPlugins;

            this.systemParameterManager = new SystemParameterManager(_settings.ConnectionString, currentUser);
            this.auditManager = new AuditManager(_settings.ConnectionString, currentUser);
        }

        /// <summary>
        /// Wraps each action description from ActionsHelper in its own Item and returns them in a
        /// versioned Collection.
        /// </summary>
        public override ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated()) return Response_Unauthorized();

            var list = new Collection {Version = _version, Items = new List<Item>()};

            var myActions = ActionsHelper.GetActions();

            foreach (var action in myActions)
                list.Items.Add(new Item {Data = action});

            return Response_Ok_WithEtag(list);
        }

        /// <summary>
        /// Returns the base class's not-implemented response, without the authentication check the
        /// other endpoints make.
        /// </summary>
        public override ApiCollection Configuration()
        {
            return this.Response_NotImplemented();
        }

        /// <summary>
        /// Like Configuration, this answers every call with the not-implemented response.
        /// </summary>
        public override ApiCollection SaveConfiguration(string configuration)
        {
            return this.Response_NotImplemented();
        }

        /// <summary>
        /// Runs one expression against the supplied body and context and returns a single
        /// ExpressionTestResult holding every distinct value found. A PluginExtractException is
        /// reported inside an otherwise successful response as collection.Error with empty values.
        /// Any other exception, including a missing plugin folder or plugin, becomes a 500
        /// response.
        /// </summary>
        public ApiCollection SearchFieldExpressionTest(ExpressionTest expressionTest)
        {
            if (!IsAuthenticated()) return Response_Unauthorized();
            if (expressionTest == null)
                return Response_BadRequest("400", "Bad Request",
                    $"Parameter {nameof(expressionTest)} must be set as an ExpressionTest object");

            try
            {
                // The audit helper is timed from here and passed by ref into the extraction, so
                // the helper can update it.
                var logAuditHelper = new LogAuditHelper("Logging Service", "Search Field Expression Test");
                logAuditHelper.StartTimer();

                // Built with the service settings and the current user; it is only used on the
                // plugin branch.
                var eventProcessingHelper = new EventProcessingHelper(ref _settings, _currentUser, true);

                // Values are grouped under int keys. The context branch stores its single value
                // under key 0, and the plugin branch replaces the whole dictionary with what the
                // helper returns.
                var searchFieldValues = new Dictionary<int, HashSet<string>>();

                var collection = new Collection();

                #region Process SearchFieldExpression

                try
                {
                    // A null body is treated as zero bytes, so extraction still runs and the body
                    // size reported below is 0.
                    using (var messageBody = new MemoryStream(expressionTest.Body ?? new byte[0]))
                    {
                        var messageBodyReader = new StreamReader(messageBody);

                        // Copies the request context into a fresh dictionary for the extraction.
                        // If the supplied context yielded the same key twice, Add would throw and
                        // the outer catch would return a 500.
                        IDictionary<string, object> context = new Dictionary<string, object>();
                        if (expressionTest.Context != null)
                            foreach (var contextKeyValue in expressionTest.Context)
                                context.Add(contextKeyValue.Key, contextKeyValue.Value);

                        // Type 1 reads the expression as a context key directly, with no plugin.
                        // Example: context {"OrderId": 42} with expression "OrderId" gives the
                        // value set {"42"}. An absent key or a blank value leaves the dictionary
                        // empty, and the result has no values.
                        if (expressionTest.SearchFieldExpressionTypeId == 1)
                        {
                            // Context
                            if (context.ContainsKey(expressionTest.Expression) &&
                                !string.IsNullOrWhiteSpace(context[expressionTest.Expression].ToString()))
                                searchFieldValues.Add(0, new HashSet<string> {context[expressionTest.Expression].ToString()});
                        }
                        else
                        {
                            #region Get Plugins

                            // The plugin folder parameter must exist and point to an existing
                            // directory before any plugin is looked up. Otherwise an
                            // ArgumentException ends the test as a 500 through the outer catch,
                            // not as collection.Error.
                            var systemParameter =
                                systemParameterManager.GetByKey(SystemParameterKeys
                                    .SearchFieldExpressionTypesPluginFolder);
                            if (systemParameter == null)
                                throw new ArgumentException(
                                    "SearchFieldExpressionTypesPluginFolder can not/should not be null.");

                            if (!Directory.Exists(systemParameter.Value))
                                throw new ArgumentException(
                                    $"Folder '{systemParameter.Value}' does not exist or is not accessible for the service. Make sure that the system parameter SearchFieldExpressionTypesPluginFolder points to a valid accessible folder for plugins.");

                            #endregion

                            // Only a loaded plugin with a matching type id counts. The match only
                            // confirms that such a plugin exists; the extraction call below
                            // receives the whole plugin list together with the expression's type
                            // id.
                            var processingPlugin = _processingPlugins.Where(p =>
                                p.Loaded && p.SearchFieldExpressionType.SearchFieldExpressionTypeId ==
                                expressionTest.SearchFieldExpressionTypeId).FirstOrDefault();

                            if (processingPlugin != null)
                            {
                                //Event Data To Extract
                                var contextOwnerProperties = new DefaultContextPropertyValues();

                                // Built from the request alone. The event and message ids are
                                // Guid.Empty and no end point is set. The one body entry, id 0,
                                // records only the byte length; the content reaches the extraction
                                // separately as messageBodyReader.
                                var eventToProcess = new EventToProcess
                                {
                                    EventId = Guid.Empty,
                                    MessageGUID = Guid.Empty,
                                    BodiesToProcess = new List<BodyToProcess>
                                    {
                                        new BodyToProcess {BodyId = 0, Body = null, IsFragmented = false, Size = messageBody.Length}
                                    },
                                    EndPointId = null,
                                    LogDatabase = new LogDatabase {Server = "Test", Database = "Test"},
                                    OriginalMessageTypeName = "Expression Test",
                                    LogAgentValueId = 1 // Logging Service
                                };

                                var searchFieldExpressions = new List<SearchFieldExpression>();
                                var searchFieldExpression = new SearchFieldExpression
                                {
                                    Expression = expressionTest.Expression,
                                    SearchFieldExpressionType = new SearchFieldExpressionType {SearchFieldExpressionTypeId = expressionTest.SearchFieldExpressionTypeId},
                                    SearchFieldId = -1
                                    // SearchFieldId Not needed, only plugin needed
                                };

                                searchFieldExpressions.Add(searchFieldExpression);

                                // The helper's return value replaces searchFieldValues.
                                // contextOwnerProperties is also passed by ref, so the helper can
                                // change it.
                                searchFieldValues =
                                    eventProcessingHelper.ExtractSearchFieldValuesFromPlugins(ref logAuditHelper,
                                        searchFieldValues,
                                        eventToProcess, ref contextOwnerProperties, _processingPlugins,
                                        searchFieldExpressions, messageBodyReader, context);
                            }
                            else
                            {
                                // Reached when no loaded plugin matches the type id. This plain
                                // Exception is not caught by the PluginExtractException handler,
                                // so it is returned as a 500 that names the plugin folder.
                                throw new Exception(
                                    $"The search plugin was not found in the plugins folder '{systemParameter.Value}' for Gallerel Logging Service.");
                            }
                        }
                    }
                }
                catch (PluginExtractException pluginExtractException)
                {
                    // Only the inner exception's message is reported. Processing continues, so the
                    // caller still gets an OK response with one result item that holds no values.
                    collection.Error = new CYNOVIK.Libraries.Model.Api.v2.Error {Message = pluginExtractException.InnerException.Message};
                }

                #endregion

                // Output result
                var items = new List<Item>();

                var result = new ExpressionTestResult();
                // On success all value sets are flattened into one HashSet, so a value found under
                // several keys counts once. Example: {0: {"a","b"}, 1: {"b"}} gives Values
                // {"a","b"} and NumberOfValues 2.
                if (collection.Error == null)
                {
                    result.Values = new HashSet<string>(searchFieldValues.SelectMany(a => a.Value).ToList());
                    result.NumberOfValues = result.Values.Count;
                }
                else
                {
                    result.Values = new HashSet<string>();
                }

                items.Add(new Item {Data = result});

                collection.Items = items;

                // Pagination reports the number of values, not the number of items. Only one Item
                // is returned, but NumberOfItems and the total both equal the value count.
                collection.Pagination = new Pagination {Page = 1, NumberOfItems = (int) result.NumberOfValues, TotalNumberOfItemsAvailable = result.NumberOfValues};

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception error)
            {
                return Response_Exception(error, "An error occurred while testing the Search Field Expression", "500");
            }
        }

        /// <summary>
        /// Asks the plugin for candidate expressions derived from the body, context and selections.
        /// It then evaluates each distinct candidate and returns one ResolveExpressionsResult per
        /// expression with its distinct values. Type 1 uses the selected context key as the only
        /// expression. Plugins that do not implement IExpressionResolver get a 501; a missing
        /// folder, a missing or unloaded plugin, and any extraction failure become a 500.
        /// </summary>
        public ApiCollection SearchFieldResolveExpressions(ResolveExpressions resolveExpressions)
        {
            if (!IsAuthenticated()) return Response_Unauthorized();
            if (resolveExpressions == null)
                return Response_BadRequest("400", "Bad Request",
                    $"Parameter {nameof(resolveExpressions)} must be set as an ResolveExpressions object");

            try
            {
                var logAuditHelper = new LogAuditHelper("Logging Service", "Search Field Expression Resolve Expressions");
                logAuditHelper.StartTimer();

                // Input

                var searchFieldExpressionsResult = new List<ResolveExpressionsResult>();

                // Records every expression already turned into a result, so each expression
                // appears at most once in the output. HashSet.Add returns false for a repeat, and
                // that skips it.
                var expressionProcessed = new HashSet<string>();

                #region Resolve SearchFieldExpressions

                // As in the test endpoint, a null body becomes an empty stream. This one stream is
                // rewound and reused for the plugin call and for every expression evaluated.
                using (var messageBody = new MemoryStream(resolveExpressions.Body ?? new byte[0]))
                {
                    IDictionary<string, object> context = new Dictionary<string, object>();
                    if (resolveExpressions.Context != null)
                        foreach (var contextKeyValue in resolveExpressions.Context)
                            context.Add(contextKeyValue.Key, contextKeyValue.Value);

                    // Type 1 needs no plugin. The selected key must be non-blank and present in
                    // the context, and the string form of its value becomes the single value, with
                    // NumberOfValues 1. Otherwise nothing is added and the response has zero
                    // items.
                    if (resolveExpressions.SearchFieldExpressionTypeId == 1)
                    {
                        // Context
                        if (!string.IsNullOrWhiteSpace(resolveExpressions.ContextKeySelected) &&
                            context.ContainsKey(resolveExpressions.ContextKeySelected) && expressionProcessed.Add(resolveExpressions.ContextKeySelected))
                            searchFieldExpressionsResult.Add(new ResolveExpressionsResult
                            {
                                Expression = resolveExpressions.ContextKeySelected,
                                NumberOfValues = 1,
                                Values = new HashSet<string> {context[resolveExpressions.ContextKeySelected].ToString()}
                            });
                    }
                    else
                    {
                        #region Get Plugins

                        var systemParameter =
                            systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder);
                        if (systemParameter == null)
                            throw new ArgumentException(
                                "SearchFieldExpressionTypesPluginFolder can not/should not be null.");

                        if (!Directory.Exists(systemParameter.Value))
                            throw new ArgumentException(
                                $"Folder '{systemParameter.Value}' does not exist or is not accessible for the service. Make sure that the system parameter SearchFieldExpressionTypesPluginFolder points to a valid accessible folder for plugins.");

                        #endregion

                        // Unlike the test endpoint, this lookup matches on type id only and checks
                        // Loaded afterwards. A missing plugin and an unloaded one both lead to the
                        // same exception below.
                        var processingPlugin = _processingPlugins.FirstOrDefault(p =>
                            p.SearchFieldExpressionType.SearchFieldExpressionTypeId ==
                            resolveExpressions.SearchFieldExpressionTypeId);

                        if (processingPlugin != null && processingPlugin.Loaded)
                        {
                            // Resolving is an optional capability, tested with a type pattern. A
                            // plugin without it produces the 501 response in the else branch
                            // rather than an exception.
                            if (processingPlugin.Plugin is IExpressionResolver expressionPlugin)
                            {
                                InputSelection bodyInputSelection = null;
                                // The request selections are copied field by field into
                                // InputSelection values. An absent selection stays null and is
                                // passed to the plugin as null.
                                if (resolveExpressions.BodyInputSelection != null)
                                    bodyInputSelection = new InputSelection
                                    {
                                        StartLine = resolveExpressions.BodyInputSelection.StartLine,
                                        StartChar = resolveExpressions.BodyInputSelection.StartChar,
                                        EndLine = resolveExpressions.BodyInputSelection.EndLine,
                                        EndChar = resolveExpressions.BodyInputSelection.EndChar
                                    };

                                InputSelection contextValueSelection = null;
                                if (resolveExpressions.ContextValueInputSelection != null)
                                    contextValueSelection = new InputSelection
                                    {
                                        StartLine = resolveExpressions.ContextValueInputSelection.StartLine,
                                        StartChar = resolveExpressions.ContextValueInputSelection.StartChar,
                                        EndLine = resolveExpressions.ContextValueInputSelection.EndLine,
                                        EndChar = resolveExpressions.ContextValueInputSelection.EndChar
                                    };

                                HashSet<string> searchFieldExpressions;

                                // The plugin receives a copy of the body in tempBody, so whatever
                                // it does to its stream leaves messageBody unaffected. Rewinding
                                // before the copy makes the copy start at byte 0. Rewinding after
                                // the copy leaves messageBody ready for the evaluations below.
                                using (var tempBody = new MemoryStream())
                                {
                                    messageBody.Position = 0;
                                    messageBody.CopyTo(tempBody);
                                    messageBody.Position = 0;
                                    searchFieldExpressions =
                                        expressionPlugin.ResolveExpressions(context, tempBody, bodyInputSelection, 
                                            resolveExpressions.ContextKeySelected, contextValueSelection);
                                }

                                // Loop through the list of parsed expressions
                                if (searchFieldExpressions != null)
                                    foreach (var searchFieldExpressionInList in searchFieldExpressions)
                                        if (!string.IsNullOrWhiteSpace(searchFieldExpressionInList) && expressionProcessed.Add(searchFieldExpressionInList))
                                        {
                                            // Only candidates that are non-blank and not yet
                                            // processed reach this point. Each one is evaluated
                                            // from the start of the body, because the same stream
                                            // backs every candidate's reader. Example: candidates
                                            // {"a", " ", "b"} yield results for "a" and "b" only.
                                            messageBody.Position = 0;

                                            // A new reader is made for each candidate, so buffered
                                            // data from an earlier candidate's StreamReader is
                                            // never reused.
                                            var messageBodyReader = new StreamReader(messageBody);

                                            // A fresh helper and an empty value dictionary for
                                            // each candidate keep one expression's values out of
                                            // another expression's result.
                                            var eventProcessingHelper =
                                                new EventProcessingHelper(ref _settings, _currentUser, true);

                                            var searchFieldValues = new Dictionary<int, HashSet<string>>();

                                            #region Process Inner SearchFieldExpression

                                            //Event Data To Extract
                                            var contextOwnerProperties = new DefaultContextPropertyValues();

                                            // Same single-body event description as in
                                            // SearchFieldExpressionTest, with the size taken from
                                            // the body length.
                                            var eventToProcess = new EventToProcess
                                            {
                                                EventId = Guid.Empty,
                                                MessageGUID = Guid.Empty,
                                                BodiesToProcess = new List<BodyToProcess>
                                                {
                                                    new BodyToProcess {BodyId = 0, Body = null, IsFragmented = false, Size = messageBody.Length}
                                                },
                                                EndPointId = null,
                                                LogDatabase = new LogDatabase {Server = "Test", Database = "Test"},
                                                OriginalMessageTypeName = "Expression Test",
                                                LogAgentValueId = 1 // Logging Service
                                            };

                                            var innerSearchFieldExpressions = new List<SearchFieldExpression>();
                                            var searchFieldExpression = new SearchFieldExpression
                                            {
                                                Expression = searchFieldExpressionInList,
                                                SearchFieldExpressionType = new SearchFieldExpressionType {SearchFieldExpressionTypeId = resolveExpressions.SearchFieldExpressionTypeId},
                                                SearchFieldId = -1
                                                // SearchFieldId Not needed, only plugin needed
                                            };

                                            innerSearchFieldExpressions.Add(searchFieldExpression);

                                            searchFieldValues =
                                                eventProcessingHelper.ExtractSearchFieldValuesFromPlugins(ref logAuditHelper,
                                                    searchFieldValues,
                                                    eventToProcess, ref contextOwnerProperties, _processingPlugins,
                                                    innerSearchFieldExpressions, messageBodyReader, context);

                                            // Values under every key of the helper's result are
                                            // merged into one set. Duplicates therefore collapse,
                                            // and NumberOfValues is the distinct count.
                                            var result = new ResolveExpressionsResult
                                            {
                                                Expression = searchFieldExpressionInList,
                                                Values = new HashSet<string>()
                                            };

                                            foreach (var expressionResult in searchFieldValues)
                                            foreach (var value in expressionResult.Value)
                                                result.Values.Add(value);

                                            result.NumberOfValues = result.Values.Count;

                                            searchFieldExpressionsResult.Add(result);

                                            #endregion
                                        }
                            }
                            else
                            {
                                // Returned, not thrown: the caller gets a 501 naming the plugin,
                                // and results already collected are not sent.
                                return Response_NotImplemented("501", "Not supporting resolving",
                                    $"Plugin '{processingPlugin.Plugin.Name}' is not supporting resolving of expressions");
                            }
                        }
                        else
                        {
                            // Covers both cases: no plugin with this type id, and a plugin that is
                            // not Loaded.
                            throw new Exception(
                                $"The search plugin was not found in the plugins folder '{systemParameter.Value}' for Gallerel Logging Service.");
                        }
                    }
                }

                #endregion

                // Output result

                var output = new Collection();
                var items = new List<Item>();

                // Each result becomes its own Item, in the order its expression was first
                // processed; both pagination counts equal the number of results.
                foreach (var result in searchFieldExpressionsResult)
                    items.Add(new Item {Data = result});

                output.Items = items;

                output.Pagination = new Pagination
                {
                    Page = 1,
                    NumberOfItems = searchFieldExpressionsResult.Count,
                    TotalNumberOfItemsAvailable = searchFieldExpressionsResult.Count
                };

                return Response_Ok_WithEtag(output);
            }
            catch (Exception error)
            {
                return Response_Exception(error, "An error occurred while testing the Search Field Expression",
                    "500");
            }
        }

        /// <summary>
        /// Groups the events by log database, starts one background task per database and waits
        /// about 30 seconds for them. The single Item is true only when every database task
        /// finished in that time. The pagination counts hold the number reindexed by the tasks that
        /// finished. Tasks still running when the method returns are not awaited and keep running.
        /// </summary>
        public ApiCollection ReindexEvents(List<EventItem> eventsToReindex)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                #region Run in Async mode

                var stopwatch = new global::System.Diagnostics.Stopwatch();
                stopwatch.Start();

                // One correlation id is shared by every task of this request, so all reindex work
                // it starts carries the same id.
                var correlationId = (Guid) VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid();

                var eventManager = new EventManager(_settings.ConnectionString, _currentUser);
                var logDatabasesManager = new LogDatabasesManager(_settings.ConnectionString, _currentUser);

                // Clear cache
                var cache = new VALRITO.Libraries.Api.Extentions.Cache();
                // Removes the cached search fields for the active and archive databases before
                // reindexing starts.
                cache.Remove(((ExtendedServiceSettings) _settings).CacheKey_SearchFieldsInMessageTypes_ActiveDatabase);
                cache.Remove(((ExtendedServiceSettings) _settings).CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase);

                var tasks = new List<global::System.Threading.Tasks.Task<KeyValuePair<int, int>>>();

                // Log database ids still waiting for a result. An id is removed once its task's
                // count has been added, and an empty list ends the wait loop.
                var indexes = new List<int>();

                // Sends a signal every time the task calculation ends
                var ewh = new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.AutoReset);

                // Group by LogDatabaseId
                foreach (var group in eventsToReindex.GroupBy(e => e.LogDatabaseId))
                {
                    // Example: events in databases 3, 3 and 5 form two groups. indexes becomes [3,
                    // 5] and two tasks start, the first reindexing two events.
                    var logDatabaseId = group.Key;
                    indexes.Add(logDatabaseId);

                    tasks.Add(ReindexEvent(logDatabasesManager, eventManager, logDatabaseId, group.ToList(), ewh, correlationId));
                }

                var totalReindex = 0;

                // Each pass waits until a task signals or 5 seconds pass, sleeps 100 ms, then adds
                // the counts of completed tasks whose id is still pending. The auto-reset handle
                // releases one wait per Set, so tasks that finish together are picked up by the
                // scan rather than by separate signals. The loop stops once every id is collected
                // or after more than 30 seconds. Example: tasks finishing at 2 s and 45 s end the
                // loop after about 30 s with only the first count.
                do
                {
                    // Waits for a while before the next check
                    ewh.WaitOne(new TimeSpan(0, 0, 5));

                    global::System.Threading.Thread.Sleep(100);

                    // Check if any pending tasks has been calculated
                    foreach (var task in tasks)
                        if (task.IsCompleted)
                            if (indexes.Contains(task.Result.Key))
                            {
                                // Reading Result on a task that threw raises an
                                // AggregateException, which the outer catch returns as a 500.
                                totalReindex = totalReindex + task.Result.Value;

                                indexes.Remove(task.Result.Key); // To avoid duplicates
                            }
                } while (stopwatch.Elapsed.TotalSeconds <= 30 && indexes.Count > 0); // Wait for 30 seconds max....

                #endregion

                var collection = new Collection();
                var items = new List<Item>();

                // True only when every group reported within the wait time; false means some
                // reindexing may still be running.
                items.Add(new Item {Data = indexes.Count == 0});

                collection.Items = items;

                // Both counts carry the total reindexed by finished tasks, not a number of items.
                collection.Pagination = new Pagination
                {
                    Page = 1,
                    NumberOfItems = totalReindex,
                    TotalNumberOfItemsAvailable = totalReindex
                };

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception error)
            {
                return Response_Exception(error, "An error occurred while set Event(s) for re-index",
                    "500");
            }
        }

        /// <summary>
        /// Uses the same polling scheme as ReindexEvents, with one task per message type. Each task
        /// reindexes its type across every log database.
        /// </summary>
        public ApiCollection Reindex(List<MessageType> messageTypes)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                #region Run in Async mode

                var stopwatch = new global::System.Diagnostics.Stopwatch();
                stopwatch.Start();

                var correlationId = (Guid) VALRITO.Libraries.Common.Generic.SequentialGuid.NewSequentialGuid();

                var eventManager = new EventManager(_settings.ConnectionString, _currentUser);
                var logDatabasesManager = new LogDatabasesManager(_settings.ConnectionString, _currentUser);

                // Clear cache
                var cache = new VALRITO.Libraries.Api.Extentions.Cache();
                cache.Remove(((ExtendedServiceSettings) _settings).CacheKey_SearchFieldsInMessageTypes_ActiveDatabase);
                cache.Remove(((ExtendedServiceSettings) _settings).CacheKey_SearchFieldsInMessageTypes_ArchiveDatabase);

                var tasks = new List<global::System.Threading.Tasks.Task<KeyValuePair<int, int>>>();

                // Pending ids come from the message types. A null MessageTypeId makes Value throw,
                // and the catch returns that as a 500.
                var indexes = messageTypes.Select(mt => mt.MessageTypeId.Value).ToList();

                // Sends a signal every time the task calculation ends
                var ewh = new global::System.Threading.EventWaitHandle(false, global::System.Threading.EventResetMode.AutoReset);

                foreach (var messageType in messageTypes)
                    tasks.Add(ReindexMessageType(logDatabasesManager, eventManager, messageType, ewh, correlationId));

                var totalReindex = 0;

                do
                {
                    // Waits for a while before the next check
                    ewh.WaitOne(new TimeSpan(0, 0, 5));

                    global::System.Threading.Thread.Sleep(100);

                    // Check if any pending tasks has been calculated
                    foreach (var task in tasks)
                        if (task.IsCompleted)
                            if (indexes.Contains(task.Result.Key))
                            {
                                totalReindex = totalReindex + task.Result.Value;

                                indexes.Remove(task.Result.Key); // To avoid duplicates
                            }
                } while (stopwatch.Elapsed.TotalSeconds <= 30 && indexes.Count > 0); // Wait for 30 seconds max....

                #endregion

                var collection = new Collection();
                var items = new List<Item>();

                items.Add(new Item {Data = indexes.Count == 0});

                collection.Items = items;

                collection.Pagination = new Pagination
                {
                    Page = 1,
                    NumberOfItems = totalReindex,
                    TotalNumberOfItemsAvailable = totalReindex
                };

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception error)
            {
                return Response_Exception(error, "An error occurred while set Message Type(s) for re-index",
                    "500");
            }
        }

        /// <summary>
        /// Runs as a background task. It selects log databases over the widest DateTime range and
        /// sums the counts EventManager returns for this message type in each one. The handle is
        /// signalled only after the loop, and the task's key is the message type id that the
        /// caller's pending list matches.
        /// </summary>
        private global::System.Threading.Tasks.Task<KeyValuePair<int, int>> ReindexMessageType(
            LogDatabasesManager logDatabasesContext, EventManager eventManager, MessageType messageType,
            global::System.Threading.EventWaitHandle ewh, Guid correlationId)
        {
            var task = global::System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var logDatabaseInInterval =
                    logDatabasesContext.SelectLogDatabasesInInterval(DateTime.MinValue, DateTime.MaxValue, true);

                var totalReindexed = 0;
                foreach (var logDatabase in logDatabaseInInterval)
                    totalReindexed = totalReindexed + eventManager.ReindexMessageType(messageType.MessageTypeId.Value,
                        logDatabase, null, null, correlationId);

                ewh.Set(); // Send signal that calc is done, making it possible to check for intermediate results...

                return new KeyValuePair<int, int>(messageType.MessageTypeId.Value, totalReindexed);
            });

            return task;
        }


        /// <summary>
        /// Loads the log database once by id, then sums the counts returned for each event in the
        /// group. The key returned is logDatabaseId, so the caller can remove it from its pending
        /// list.
        /// </summary>
        private global::System.Threading.Tasks.Task<KeyValuePair<int, int>> ReindexEvent(
            LogDatabasesManager logDatabasesContext, EventManager eventManager, int logDatabaseId,
            List<EventItem> eventItems, global::System.Threading.EventWaitHandle ewh, Guid correlationId)
        {
            var task = global::System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var logDatabase = logDatabasesContext.GetById(logDatabaseId);

                var totalReindexed = 0;
                foreach (var eventItem in eventItems)
                    totalReindexed = totalReindexed + eventManager.ReindexEvent(eventItem.EventId, logDatabase, correlationId);

                ewh.Set(); // Send signal that calc is done, making it possible to check for intermediate results...

                return new KeyValuePair<int, int>(logDatabaseId, totalReindexed);
            });

            return task;
        }

        /// <summary>
        /// Enters or leaves maintenance mode and answers true unless an exception occurs. Asking
        /// for the mode already in effect changes nothing.
        /// </summary>
        public ApiCollection MaintenanceMode(bool isMaintenance)
        {
            try
            {
                if (!IsAuthenticated()) return Response_Unauthorized();

                var workItemController = ((ExtendedServiceSettings) _settings).WorkItemController;

                if (isMaintenance)
                {
                    // The flag is set before the work items are stopped. If StopAll throws, the
                    // mode stays recorded as entered, and a later exit request starts the threads
                    // again.
                    if (!((ExtendedServiceSettings) _settings).InMaintenanceMode)
                    {
                        ((ExtendedServiceSettings) _settings).InMaintenanceMode = true;
                        base.LogInformation(
                            $"Entering Maintenance Mode, stop all {workItemController.CountWorkItems()} threads");
                        workItemController.StopAll();
                        base.LogInformation("Entered Maintenance Mode, all threads are now stopped");
                    }
                }
                else
                {
                    if (((ExtendedServiceSettings) _settings).InMaintenanceMode)
                    {
                        base.LogInformation("Exit Maintenance Mode, start threads");
                        // Removes the stopped work items from the controller before the core
                        // starts worker threads again. The count logged afterwards therefore comes
                        // from the controller after the restart.
                        workItemController.RemoveAll();

                        double eventPollingIntervalInMilliseconds, minuteTaskIntervalInMilliseconds;
                        // The event polling and minute-task intervals come from Core and are
                        // passed straight to StartWorkerThreads.
                        _core.GetIntervals(out eventPollingIntervalInMilliseconds,
                            out minuteTaskIntervalInMilliseconds);
                        // The flag is cleared only after the threads start. If starting throws,
                        // the service still reports maintenance mode, and another exit request
                        // tries again.
                        _core.StartWorkerThreads(eventPollingIntervalInMilliseconds,
                            minuteTaskIntervalInMilliseconds, false);
                        ((ExtendedServiceSettings) _settings).InMaintenanceMode = false;

                        base.LogInformation(
                            $"Exited Maintenance Mode, all {workItemController.CountWorkItems()} threads are now started");
                    }
                }

                var collection = new Collection();
                var items = new List<Item>();

                // Always true: it confirms the request was handled, not that the mode changed.
                items.Add(new Item {Data = true});

                collection.Items = items;

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception error)
            {
                return Response_Exception(error, $"An error occurred while setting Maintenance Mode='{isMaintenance}'",
                    "500");
            }
        }
    }
}
