/*
 * Turns logged events waiting in a log database into processed, searchable records. ProcessEvents
 * and ProcessCountEvents fetch a batch, run each event through ProcessMessage or CountEvent, and
 * merge counters kept per end point and message type into log points when the batch ends.
 * ProcessMessage decompresses the event's context, refines its direction, resolves or creates its
 * message type, and collects search field values from context keys and from loaded plugins run
 * over the bodies. It then checks those values against each field's data type and writes values
 * and the event's processing state in one transaction. Per-instance dictionaries cache search
 * fields, message type ids and the last body read, while a shared cache holds system parameters
 * and expression lists for a few minutes.
 */
#region Usings

using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Common.Data;
using VALRITO.Libraries.Common.EDI;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using VALRITO.Models.Generic;
using CYNOVIK.Libraries.Contracts.RestApi;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Core.Helpers;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Model.Log.MessageProcessing;
using CYNOVIK.Libraries.Packager;
using CYNOVIK.Libraries.Plugins;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using CYNOVIK.Libraries.Plugins.Exceptions;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.LoggingService.BizTalk.Helpers;
using CYNOVIK.Service.LoggingService.Models;
using LazyCache;
using Newtonsoft.Json.Linq;
using Gallerel.Libraries.Contracts.LogRestApi;
using Gallerel.Service.LoggingService.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading;
using System.Transactions;
using System.Xml;

using DefaultContextProperties = CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties;

#endregion

namespace CYNOVIK.Service.LoggingService.Helpers
{
	public partial class MessageProcessingHelper : Log4NetLogger
	{
		/// <summary>
		/// Holds the reader for the last body read, with its key in _cachedMessageBodyId.
		/// GetMessageStreamReader hands it out again for the same body, so body size, message type
		/// detection and plugins do not fetch or decompress that body again.
		/// </summary>
		private StreamReader _cachedMessageBody;
		private string _cachedMessageBodyId;
		private readonly string _connectionString;
		private readonly string _domainUser;
		private MessageData messageDataContext;
		private AuditManager _auditManager;
		private LogAgentManager _logAgentManager;
		private EventManager _eventManager;
		private EndPointManager _endPointManager;
		private SystemParameterManager _systemParameterManager;
		private ExtendedServiceSettings _settings;
		/// <summary>
		/// When true, repository bindings are skipped and most plugin warning and error messages
		/// are neither logged nor audited, while processing states still change as usual.
		/// </summary>
		private bool _isTest;
		/// <summary>
		/// Search fields per message type id, loaded by ProcessMessage on first use of an id and
		/// kept until ClearMessageTypes replaces the dictionary or a batch finds no events.
		/// </summary>
		private Dictionary<int, IList<SearchField>> _searchFieldsForMessageTypeId;
		/// <summary>
		/// Log point counters for the current batch, keyed by the pair (end point id, message type
		/// id). The dictionary is recreated at the start of each batch and passed to Merge when the
		/// batch ends.
		/// </summary>
		private Dictionary<KeyValuePair<int, int>, LogPoint> _logPoints;
		/// <summary>
		/// Maps a message type name to its id, filled by CreateMessageTypeIfNotExists so each name
		/// reaches the database once until ClearMessageTypes replaces the dictionary.
		/// </summary>
		private Dictionary<string, int> _messageTypes;
		private SearchFieldValues _searchFieldValuesContext;
		private LogPoints _logPointsContext;
		private MessageManager _messageManager;
		private MessageDataManager _messageDataManager;
		/// <summary>
		/// Created on the first BizTalk log agent event whose message type name has to be resolved,
		/// then reused for the lifetime of this instance.
		/// </summary>
		private MessageProcessingBizTalkHelper messageProcessingBizTalkHelper;
		private readonly RepositoryBindingHelper _repositoryBindingHelper;
		private readonly LogPointMetricHelper _logPointMetricHelper;
		/// <summary>
		/// Shared cache built over the ObjectCache that CacheManager returns for the connection
		/// string. It holds the clear-timer entry, system parameters and expression lists, each
		/// with a short absolute expiration.
		/// </summary>
		private IAppCache _cache;

		/// <summary>
		/// Every data manager gets the same connection string and domain user. The settings must be
		/// an ExtendedServiceSettings, since the cast throws otherwise. repositoryBindingHelper may
		/// be null, and ProcessMessage then skips repository bindings.
		/// </summary>
		public MessageProcessingHelper(ref IServiceSettings settings, string domainUser, bool isTest, RepositoryBindingHelper repositoryBindingHelper) : base(ref settings, "Message Processing")
		{
			_settings = (ExtendedServiceSettings)settings;
			_isTest = isTest;
			_connectionString = settings.ConnectionString;
			_domainUser = domainUser;
			messageDataContext = new MessageData(_connectionString, domainUser);
			_auditManager = new AuditManager(_connectionString, domainUser);
			_logAgentManager = new LogAgentManager(_connectionString, domainUser);
			_eventManager = new EventManager(_connectionString, domainUser);
			_searchFieldValuesContext = new SearchFieldValues(_connectionString, _domainUser);
			_logPointsContext = new LogPoints(_connectionString, _domainUser);
			_messageManager = new MessageManager(_connectionString, _domainUser);
			_messageDataManager = new MessageDataManager(_connectionString, _domainUser);
			_endPointManager = new EndPointManager(_connectionString, _domainUser);
			_systemParameterManager = new SystemParameterManager(_settings.ConnectionString, _domainUser);
			_repositoryBindingHelper = repositoryBindingHelper;
			// The cache instance is keyed by connection string, so helpers built for the same
			// database get the same ObjectCache and share cached system parameters.
			_cache = new CachingService((ObjectCache)CacheManager.Instance.GetCache(_settings.ConnectionString));
			_logPointMetricHelper = new LogPointMetricHelper(_connectionString, _domainUser);
		}

		/// <summary>
		/// Handles EventsToProcess
		/// </summary>
		/// <param name="cacheKey"></param>
		/// <param name="batchSize"></param>
		/// <param name="daysToKeepMessageEventsDefault"></param>
		/// <param name="daysToKeepMessageDataDefault"></param>
		/// <param name="processingPlugin"></param>
		/// <returns></returns>
		public int ProcessEvents(string cacheKey, int batchSize, int daysToKeepMessageEventsDefault, 
		                         int daysToKeepMessageDataDefault, List<ProcessingPlugin> processingPlugin, LogDatabase logDatabase)
		{
			// Starting with an empty dictionary keeps this batch's counts apart from the ones
			// already passed to Merge for earlier batches.
			_logPoints = new Dictionary<KeyValuePair<int, int>, LogPoint>();

			// The cache entry works as a five-minute timer: the factory runs only when the key is
			// absent or expired, and it empties the search field and message type dictionaries so
			// configuration changes are picked up. The cached value itself is never read.
			_cache.GetOrAdd(cacheKey, () => this.ClearMessageTypes(), DateTimeOffset.Now.AddMinutes(5));

			// If the cache entry already existed, the factory did not run on this instance, so the
			// dictionaries can still be null here and are created on demand.
			if (_searchFieldsForMessageTypeId == null)
			{
				_searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();
			}

			if(_messageTypes == null)
			{
				_messageTypes = new Dictionary<string, int>();
			}

			LogInformation($"Started to select messages to process from database [{logDatabase.Server}].[{logDatabase.Database}]");

			var stopWatchTotal = new Stopwatch();
			stopWatchTotal.Start();

			// Fetches a batch sized by batchSize as key/value pairs; only the values, the events,
			// are used below.
			var results = this.messageDataContext.SelectMessagesToProcess(batchSize, logDatabase);
			if (results.Count > 0)
			{
				LogInformation($"Started processing {results.Count} messages from database [{logDatabase.Server}].[{logDatabase.Database}], took {stopWatchTotal.ElapsedMilliseconds} milliseconds to get messages");
				
				// The elapsed time logged above covered only the selection; restarting here makes
				// the final log time cover only the processing.
				stopWatchTotal.Restart();

				var totalResult = new MessageProcessingStatistic();

				// Starting at the opposite extremes lets the first event set both bounds; e.g.
				// events logged at 10:05, 09:50 and 10:20 leave min at 09:50 and max at 10:20,
				// stored as UTC.
				DateTimeOffset min = DateTimeOffset.MaxValue;
				DateTimeOffset max = DateTimeOffset.MinValue;

				try
				{
					foreach (var eventPair in results)
					{
						if (eventPair.Value.LogDateTime > max)
						{
							max = eventPair.Value.LogDateTime.UtcDateTime;
						}

						if (eventPair.Value.LogDateTime < min)
						{
							min = eventPair.Value.LogDateTime.UtcDateTime;
						}

						// Every fetched event is counted here, before processing, so NumberOfItems
						// includes events that later fail.
						totalResult.NumberOfItems++;
						
						// ProcessMessage catches errors from processing an event and reports them
						// through NumberOfItemsFailed, so one bad event does not stop the rest of
						// the batch.
						var result = ProcessMessage(eventPair.Value, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, processingPlugin);
						totalResult.TotalSize += result.TotalSize;
						totalResult.NumberOfItemsFailed += result.NumberOfItemsFailed;
						totalResult.TotalNumberOfSearchFieldValues += result.TotalNumberOfSearchFieldValues;
					}
				}
				catch
				{
					throw;
				}
				finally
				{
					// Runs even when the loop throws, so counters gathered for events already
					// processed are still merged. An error here is only logged, so it never
					// replaces an exception already leaving the loop.
					try
					{
						// Commit LogPoint to database
						var logPointsResult = _logPointsContext.Merge(_logPoints.Select(kv => kv.Value).ToList());

						// Complete takes both the merge result and the in-memory dictionary, so it
						// can only run after Merge has returned.
						_logPointMetricHelper.Complete(logPointsResult, _logPoints);
					}
					catch (Exception exception)
					{
						LogError("Failed to save metrics to database", exception);
					}
				}

				stopWatchTotal.Stop();

				LogInformation($"Processing of messages took {stopWatchTotal.ElapsedMilliseconds} milliseconds [{logDatabase.Server}].[{logDatabase.Database}], Number of messages {totalResult.NumberOfItems}, Total Size: {totalResult.TotalSize}, Event time: {min} between {max}, Failed to process : {totalResult.NumberOfItemsFailed}, Search Field Values Inserted: {totalResult.TotalNumberOfSearchFieldValues}");

				// Returns the number of events fetched, failed ones included; zero means none were
				// found.
				return results.Count;
			}

			// With nothing to process, the search field cache is emptied so the next batch reloads
			// field definitions from the database.
			_searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();

			LogInformation($"Found no messages to process in database [{logDatabase.Server}].[{logDatabase.Database}]");
			return 0;
		}

		/// <summary>
		/// Counts events without extracting search fields: each event only gets a direction, a
		/// message type, a log point entry and the CountOnly state. Unlike ProcessEvents it neither
		/// consults the clear timer nor resets search fields, and the statistics CountEvent returns
		/// are discarded.
		/// </summary>
		internal int ProcessCountEvents(int batchSize, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault, LogDatabase logDatabase)
		{
			_logPoints = new Dictionary<KeyValuePair<int, int>, LogPoint>();

			if (_messageTypes == null)
			{
				_messageTypes = new Dictionary<string, int>();
			}

			LogInformation($"Started to select events to be counted from database [{logDatabase.Server}].[{logDatabase.Database}]");

			var stopWatchTotal = new Stopwatch();
			stopWatchTotal.Start();

			var results = this.messageDataContext.SelectEventsToBeCounted(batchSize, logDatabase);
			if (results.Count > 0)
			{
				LogInformation($"Started processing {results.Count} events from database [{logDatabase.Server}].[{logDatabase.Database}], took {stopWatchTotal.ElapsedMilliseconds} milliseconds to get events");

				stopWatchTotal.Restart();

				var totalResult = new MessageProcessingStatistic();

				DateTimeOffset min = DateTimeOffset.MaxValue;
				DateTimeOffset max = DateTimeOffset.MinValue;

				try
				{
					foreach (var eventPair in results)
					{
						if (eventPair.Value.LogDateTime > max)
						{
							max = eventPair.Value.LogDateTime.UtcDateTime;
						}

						if (eventPair.Value.LogDateTime < min)
						{
							min = eventPair.Value.LogDateTime.UtcDateTime;
						}

						totalResult.NumberOfItems++;

						// CountEvent catches and records its own errors, so the loop continues
						// past an event that fails.
						CountEvent(eventPair.Value, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault);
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
						// Commit LogPoint to database
						var logPointsResult = _logPointsContext.Merge(_logPoints.Select(kv => kv.Value).ToList());

						_logPointMetricHelper.Complete(logPointsResult, _logPoints);
					}
					catch (Exception exception)
					{
						LogError("Failed to save metrics to database", exception);
					}
				}

				stopWatchTotal.Stop();

				LogInformation($"Processing of events took {stopWatchTotal.ElapsedMilliseconds} milliseconds [{logDatabase.Server}].[{logDatabase.Database}], Number of messages {totalResult.NumberOfItems}, Event time: {min} between {max}");

				return results.Count;
			}

			// Returns zero without resetting _searchFieldsForMessageTypeId, since counting never
			// reads search fields.
			return 0;
		}

		/// <summary>
		/// No context is read, so the event's direction comes from its end point alone and its
		/// message type from the stored name, the stored id or, for BizTalk log agents, the BizTalk
		/// resolver.
		/// </summary>
		private MessageProcessingStatistic CountEvent(EventToProcess eventToProcess, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault)
		{
			var result = new MessageProcessingStatistic();

			var defaultContextPropertyValues = new DefaultContextPropertyValues { ProcessingState = ProcessingState.CountOnly };

			try
			{
				var logAuditHelper = new LogAuditHelper("Logging Service", "Count Event");

				logAuditHelper.StartTimer();

				ProcessEventDirection(eventToProcess);

				// Create MessageType if it does not exists
				defaultContextPropertyValues.MessageTypeId = CreateMessageTypeIfNotExists(ref logAuditHelper, null, ref eventToProcess, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault);

				// The log point update and the event state update share one transaction scope,
				// which joins an ambient transaction if there is one.
				using (var scope = new TransactionScope(TransactionScopeOption.Required))
				{
					CountAndAddToMetrics(eventToProcess, defaultContextPropertyValues);

					_eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);

					scope.Complete();
				}
			}
			catch (Exception exception)
			{
				// The scope was disposed without Complete and so rolled back; the Failed state is
				// then written outside it so the event still records the failure.
				LogError($"Failed to count event in Log database [{eventToProcess.LogDatabase.Server}].[{eventToProcess.LogDatabase.Database}], EventId='{eventToProcess.EventId}', MessageGUID='{eventToProcess.MessageGUID}', Error: {exception.Message}", exception);

				defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;

				_eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
				result.NumberOfItemsFailed++;
			}

			return result;
		}

		/// <summary>
		/// Called only as the factory of the timer entry in ProcessEvents; the returned true is the
		/// value that gets cached.
		/// </summary>
		private bool ClearMessageTypes()
		{
			_searchFieldsForMessageTypeId = new Dictionary<int, IList<SearchField>>();
			_messageTypes = new Dictionary<string, int>();
			return true;
		}

		/// <summary>
		/// Processes one event end to end and returns its statistics; errors inside are logged,
		/// audited and turn the event Failed instead of propagating. The order matters: the message
		/// type must exist before repository bindings and search fields, context values are
		/// collected before plugins, and data types are verified only after all values are in.
		/// </summary>
		protected virtual MessageProcessingStatistic ProcessMessage(
			EventToProcess eventToProcess,
			int daysToKeepMessageEventsDefault,
			int daysToKeepMessageDataDefault,
			List<ProcessingPlugin> processingPlugin)
		{
			MessageProcessingStatistic result = new MessageProcessingStatistic();
			LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Process Message");

			logAuditHelper.StartTimer();

			// Default context property values to be updated when message is processed
			var defaultContextPropertyValues =
				new DefaultContextPropertyValues { ProcessingState = ProcessingState.Complete };

			try
			{
				IList<SearchField> searchFields = new List<SearchField>();
				// Stays null when the event has no context, and every later step that needs the
				// context checks for that null.
				IDictionary<string, object> contextProperties = null;

				if (eventToProcess.ContextToProcess != null) // Use context values in order to set values
				{
					// The context is decompressed according to its IsCompressed flag and passed
					// through ProtectContextValues; the dictionary that call returns is what every
					// later step and SaveCompressedContext use.
					contextProperties = _messageManager.ProtectContextValues((Dictionary<string, object>)DecompressorFactory.Decompressor.DecompressContext(eventToProcess.ContextToProcess.Context, eventToProcess.ContextToProcess.IsCompressed));
					ProcessEventDirection(eventToProcess, contextProperties);

					// An interchange id already on the event wins. Otherwise three context keys
					// are tried in turn, the Gallerel key, the CYNOVIK key, then the BizTalk key,
					// and the first non-empty GUID is copied back to the event.
					if (!eventToProcess.LocalInterchangeId.HasValue || eventToProcess.LocalInterchangeId.Value == Guid.Empty)
					{
						defaultContextPropertyValues.InterchangeIdGuid =
							DataDictionary.GetGuidValueFromDictionary(contextProperties, Gallerel.Libraries.Contracts.LogRestApi.DefaultContextProperties.InterchangeID);

						if (defaultContextPropertyValues.InterchangeIdGuid == Guid.Empty)
						{
							defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(
								contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InterchangeID);

							if (defaultContextPropertyValues.InterchangeIdGuid == Guid.Empty)
							{
								defaultContextPropertyValues.InterchangeIdGuid = DataDictionary.GetGuidValueFromDictionary(
									contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.InterchangeIDFromBizTalk);
							}
						}

						if (defaultContextPropertyValues.InterchangeIdGuid != Guid.Empty)
						{
							eventToProcess.LocalInterchangeId = defaultContextPropertyValues.InterchangeIdGuid;
						}
					}

					// Same fallback chain for the application interchange id, with a third literal
					// key as the last resort; the event keeps its own value when it already has
					// one.
					if (string.IsNullOrWhiteSpace(eventToProcess.ApplicationInterchangeId))
					{
						defaultContextPropertyValues.ApplicationInterchangeId =
							DataDictionary.GetStringValueFromDictionary(
								contextProperties,
								Gallerel.Libraries.Contracts.LogRestApi.DefaultContextProperties.
									ApplicationInterchangeId);

						if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
						{
							defaultContextPropertyValues.ApplicationInterchangeId =
								DataDictionary.GetStringValueFromDictionary(contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ApplicationInterchangeId);

							if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
							{
								defaultContextPropertyValues.ApplicationInterchangeId = DataDictionary.GetStringValueFromDictionary(
									contextProperties, "IM.DefaultProperties/1.0#ApplicationInterchageId");
							}
						}

						if (!string.IsNullOrWhiteSpace(defaultContextPropertyValues.ApplicationInterchangeId))
						{
							eventToProcess.ApplicationInterchangeId = defaultContextPropertyValues.ApplicationInterchangeId;
						}
					}

					// Log text and processing server name are read from the context whenever one
					// exists, Gallerel key first and CYNOVIK key as fallback, and may stay empty.
					defaultContextPropertyValues.LogText =
						DataDictionary.GetStringValueFromDictionary(
							contextProperties, Gallerel.Libraries.Contracts.LogRestApi.DefaultContextProperties.LogText);

					if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.LogText))
					{
						defaultContextPropertyValues.LogText =
							DataDictionary.GetStringValueFromDictionary(
								contextProperties, CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.LogText);
					}

					defaultContextPropertyValues.ProcessingServerName =
						DataDictionary.GetStringValueFromDictionary(
							contextProperties, Gallerel.Libraries.Contracts.LogRestApi.DefaultContextProperties.ProcessingServerName);

					if (string.IsNullOrWhiteSpace(defaultContextPropertyValues.ProcessingServerName))
					{
						defaultContextPropertyValues.ProcessingServerName =
							DataDictionary.GetStringValueFromDictionary(
								contextProperties,
								CYNOVIK.Libraries.Contracts.RestApi.Log.DefaultContextProperties.ProcessingServerName);

					}

				}
				else
				{
					// Without a context only the end point direction can refine the event
					// direction.
					ProcessEventDirection(eventToProcess);
				}
				
				// Create MessageType if it does not exists, before processing Expressions
				defaultContextPropertyValues.MessageTypeId = CreateMessageTypeIfNotExists(ref logAuditHelper, contextProperties, ref eventToProcess, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault);

				if (contextProperties != null)
				{
					if (!_isTest) // Do NOT process RepositoryBindings when testing SearchFields
					{
						if (_repositoryBindingHelper != null)
						{
							// Check for activation if processing context contains the keyword
							if (_repositoryBindingHelper.AllowRepositoryBinding)
							{
								_repositoryBindingHelper.RepositoryBinding(ref logAuditHelper, contextProperties, ref eventToProcess, defaultContextPropertyValues.MessageTypeId);
							}
						}
					}
				}

				// Search fields are loaded once per message type id and reused until the
				// dictionary is cleared; an id of 0 from a failed type lookup is cached like any
				// other id.
				if (!_searchFieldsForMessageTypeId.ContainsKey(defaultContextPropertyValues.MessageTypeId))
				{
					var dataContext = new CYNOVIK.Libraries.DAL.Config.SearchFields(_connectionString, _domainUser);
					var value = dataContext.SelectForMessageType(defaultContextPropertyValues.MessageTypeId);
					_searchFieldsForMessageTypeId.Add(defaultContextPropertyValues.MessageTypeId, value);
				}

				// Use cached values
				searchFields = _searchFieldsForMessageTypeId[defaultContextPropertyValues.MessageTypeId];

				// Context key values come first; later steps add to or prune this same dictionary
				// of search field id to distinct values.
				var searchFieldValuesToInsert =
					ExtractSearchFieldValuesFromContextKey(ref logAuditHelper, searchFields, eventToProcess, ref defaultContextPropertyValues, contextProperties);

				// The system parameter is in megabytes and converted to bytes, then cached for
				// five minutes; e.g. a value of 10 gives 10 × 1024 × 1024 = 10,485,760 bytes. A
				// non-numeric parameter makes long.Parse throw, which fails the event.
				long maxSize = _cache.GetOrAdd(
					SystemParameterKeys.MessageProcessingMaxBodySize,
					() => long.Parse(_systemParameterManager.GetByKey(
						SystemParameterKeys.MessageProcessingMaxBodySize).Value) * 1024
						* 1024,
					DateTimeOffset.Now.AddMinutes(5));

				var tooLargeBody = false;

				// The stored TotalSize is checked first so a body already known to be too large is
				// never read; with no bodies the size is cleared to null.
				if (eventToProcess.BodiesToProcess == null || eventToProcess.BodiesToProcess.Count == 0)
				{
					eventToProcess.TotalSize = null;
				}
				else if (eventToProcess.TotalSize != null && eventToProcess.TotalSize > maxSize)
				{
					tooLargeBody = true;
				}

				if (!tooLargeBody)
				{
					// Otherwise the size is recalculated from the bodies themselves, which also
					// writes back corrected sizes, and checked again against the limit. A null
					// result never exceeds the limit, because a lifted comparison with null is
					// false.
					eventToProcess.TotalSize = GetAndUpdateBodySize(eventToProcess);

					if (eventToProcess.TotalSize != null) 
					{
						result.TotalSize = eventToProcess.TotalSize.Value;
					}

					if (eventToProcess.TotalSize != null && eventToProcess.TotalSize > maxSize)
					{
						tooLargeBody = true;
					}
				}

				// Plugins read the bodies, so they are skipped for oversized events; values
				// already taken from the context still go through type checks and are inserted.
				if (!tooLargeBody)
				{
					// Process message with plugins
					searchFieldValuesToInsert = GetSearchFieldValuesFromPlugins(ref logAuditHelper,
						searchFieldValuesToInsert, searchFields, eventToProcess, ref defaultContextPropertyValues,
						processingPlugin, contextProperties);
				}

				// Runs on every collected value, from context and plugins alike, dropping values
				// that do not fit their field's data type and normalizing decimals and GUIDs.
				searchFieldValuesToInsert = VerifyAndUpdateDataTypes(ref logAuditHelper, searchFields, eventToProcess, ref defaultContextPropertyValues, searchFieldValuesToInsert);

				//Process SearchFieldValues
				using (var scope = new TransactionScope(TransactionScopeOption.Required))
				{
					// An event in the Delete state has its stored search field values removed and
					// is left out of the log point counts; every other event is counted.
					if (eventToProcess.ProcessingState == ProcessingState.Delete)
					{
						// Force Delete
						_searchFieldValuesContext.Delete(eventToProcess);
					}
					else
					{
						CountAndAddToMetrics(eventToProcess, defaultContextPropertyValues);
					}

					if (searchFieldValuesToInsert != null && searchFieldValuesToInsert.Count > 0)
					{
						// The insert count becomes the statistic that ProcessEvents sums into
						// TotalNumberOfSearchFieldValues.
						result.TotalNumberOfSearchFieldValues = _searchFieldValuesContext.Insert(eventToProcess, searchFieldValuesToInsert);
					}

					// A context that arrived uncompressed is written back compressed, in its
					// protected form, within the same transaction.
					if (contextProperties != null)
					{
						if (eventToProcess.ContextToProcess != null)
						{
							if (!eventToProcess.ContextToProcess.IsCompressed)
							{
								//Update compressed context value
								this.SaveCompressedContext(eventToProcess, contextProperties);
							}
						}
					}

					// An oversized event is logged, audited and given a comment, then marked
					// Failed; the search field values taken from its context were still inserted
					// above.
					if (tooLargeBody)
					{
						string message = $"Ignored to process the event. The body is too large, {eventToProcess.LogDatabase.DatabaseOnServerToString()}, EventId='{eventToProcess.EventId}', MessageGUID='{eventToProcess.MessageGUID}', MessageTypeId ='{defaultContextPropertyValues.MessageTypeId}', OriginalMessageTypeName='{eventToProcess.OriginalMessageTypeName}', TotalSize={eventToProcess.TotalSize}";
						LogError(message);
						_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Error));

						//Save Error to comment
						var comment = new CommentManager(_connectionString, _domainUser);
						// The limit is converted back to megabytes for the text, so 10,485,760
						// bytes shows as 10 MB. LogDatabaseId must have a value or .Value throws.
						comment.Insert(new Comment { Text = $"[Logging Service] Processing State for the event was set to failed since body size was bigger than the threshold of {maxSize / 1024 / 1024} MB", EventId = eventToProcess.EventId,
							Created = DateTimeOffset.Now }, eventToProcess.LogDatabase.LogDatabaseId.Value);

						defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
					}

					// Conditional count only!
					if (defaultContextPropertyValues.ProcessingState == ProcessingState.Failed)
					{
						// Counted from the final state, so failures set by plugins or by the size
						// check are included, while warnings are not.
						result.NumberOfItemsFailed ++;
					}

					// The state update is the last write in the scope; scope.Complete then commits
					// the deletes or inserts, the compressed context and the state together.
					_eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);

					scope.Complete();
				}
			}
			catch (Exception exception)
			{
				// The message includes whatever message type id and size were set before the
				// failure, which may still be 0 or empty.
				string message = $"Failed to process event in Log database [{eventToProcess.LogDatabase.Server}].[{eventToProcess.LogDatabase.Database}], EventId='{eventToProcess.EventId}', MessageGUID='{eventToProcess.MessageGUID}', MessageTypeId ='{defaultContextPropertyValues.MessageTypeId}', OriginalMessageTypeName='{eventToProcess.OriginalMessageTypeName}', TotalSize={eventToProcess.TotalSize}, Error: {exception.Message}";

				LogError(message, exception);

				_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Error));

				defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;

				this._eventManager.UpdateProcessedEvent(eventToProcess, defaultContextPropertyValues);
				result.NumberOfItemsFailed++;
			}

			return result;
		}

		/// <summary>
		/// Keeps one log point per (end point, message type) pair for the batch, widening its first
		/// and last seen times and raising its count; e.g. three events at 10:00, 09:00 and 11:00
		/// for the same pair give Count 3, FirstSeen 09:00 and LastSeen 11:00. EndPointId must have
		/// a value or .Value throws.
		/// </summary>
		private void CountAndAddToMetrics(EventToProcess eventToProcess, DefaultContextPropertyValues defaultContextPropertyValues)
		{
			// Handle metrics
			LogPoint logPoint;

			var key = new KeyValuePair<int, int>(
				eventToProcess.EndPointId.Value,
				defaultContextPropertyValues.MessageTypeId);

			if (!_logPoints.ContainsKey(key))
			{
				logPoint = new LogPoint
				{
					EndPoint = new EndPoint
					{
						EndPointId = eventToProcess.EndPointId
					},
					MessageType = new MessageType
					{
						MessageTypeId = defaultContextPropertyValues.MessageTypeId
					},
					Count = 1,
					LastSeen = eventToProcess.LogDateTime.UtcDateTime,
					FirstSeen = eventToProcess.LogDateTime.UtcDateTime,
					Metrics = _logPointMetricHelper.CreateMetrics()
				};
				_logPoints.Add(key, logPoint);
			}
			else
			{
				logPoint = _logPoints[key];

				if (logPoint.LastSeen < eventToProcess.LogDateTime)
				{
					logPoint.LastSeen = eventToProcess.LogDateTime.UtcDateTime;
				}

				if (logPoint.FirstSeen > eventToProcess.LogDateTime)
				{
					logPoint.FirstSeen = eventToProcess.LogDateTime.UtcDateTime;
				}

				logPoint.Count++;
			}

			// Metrics are added for every event, whether its log point was just created or already
			// existed.
			_logPointMetricHelper.Add(logPoint);
		}

		/// <summary>
		/// Rewrites EventDirection only for events that already have a direction and come from a
		/// BizTalk log agent; all others are left untouched. It first reduces the value to a single
		/// send or receive flag, then adds a second flag chosen from the end point direction and,
		/// when present, the numeric BizTalk MessageExchangePattern context value.
		/// </summary>
		private void ProcessEventDirection(EventToProcess messageToProcess, IDictionary<string, object> contextProperties = null)
		{
			if (messageToProcess.EventDirection.HasValue && _logAgentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
			{
				EventDirection newValue;

				// The send-port flag takes priority, so a value with both flags becomes only the
				// send-port flag. With neither, the whole original value is kept, and the equality
				// checks below can then only match if it already equals one single flag.
				if (messageToProcess.EventDirection.Value.HasFlag(EventDirection.MessageExchangePatternDirectionInSendPort))
				{
					// Outbound
					newValue = EventDirection.MessageExchangePatternDirectionInSendPort;
				}
				else if (messageToProcess.EventDirection.Value.HasFlag(EventDirection.MessageExchangePatternDirectionInReceivePort))
				{
					// Inbound
					newValue = EventDirection.MessageExchangePatternDirectionInReceivePort;
				}
				else
				{
					newValue = messageToProcess.EventDirection.Value;
				}

				// When a context exists but has no parseable MessageExchangePattern, none of the
				// branches below apply and only the reduced value is stored at the end.
				if (contextProperties != null)
				{
					string messageExchangePatternString = DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#MessageExchangePattern");

					if (!string.IsNullOrEmpty(messageExchangePatternString))
					{
						int messageExchangePatternStringValue;

						// Only pattern values 1, 3 and 4 add a flag below; any other parsed number
						// stores the reduced value unchanged.
						if (int.TryParse(messageExchangePatternString, out messageExchangePatternStringValue))
						{
							// With a context, the request-only and response-only end point
							// directions are grouped with plain Outbound and Inbound, which the
							// branches used without a context do not do.
							if (messageToProcess.EndPointDirection == Direction.Outbound || messageToProcess.EndPointDirection == Direction.OutboundRequestOnly)
							{
								// Message Exchange Pattern In Receive Port
								if (newValue == EventDirection.MessageExchangePatternDirectionInSendPort && messageExchangePatternStringValue == 1)
								{
									// OneWay Asynchronous Outbound message
									newValue |= EventDirection.MessageExchangePatternDirectionInReceivePortFireAndForget;
								}

								// Message Exchange Pattern Out Receive Port
								if (newValue == EventDirection.MessageExchangePatternDirectionInReceivePort && messageExchangePatternStringValue == 1)
								{
									// OneWay Asynchronous Outbound message
									newValue |= EventDirection.MessageExchangePatternDirectionOutSendPortFireAndForget;
								}
							}
							else if (messageToProcess.EndPointDirection == Direction.Inbound || messageToProcess.EndPointDirection == Direction.InboundResponseOnly)
							{
								// Message Exchange Pattern In Receive Port
								if (newValue == EventDirection.MessageExchangePatternDirectionInSendPort && messageExchangePatternStringValue == 1)
								{
									// OneWay Asynchronous Inbound message
									newValue |= EventDirection.MessageExchangePatternDirectionOutSendPort;
								}
								else if (
									(newValue.HasFlag(EventDirection.MessageExchangePatternDirectionInReceivePort) || newValue.HasFlag(EventDirection.MessageExchangePatternDirectionInSendPortAfterResponseFromReceiveLocation) || newValue.HasFlag(EventDirection.MessageExchangePatternDirectionInSendPortResponse)) 
									&& messageExchangePatternStringValue == 3)
								{
									// Request Response Service is using Solicit/Response, we need to determine if it's a response to a Solicit/Response or a normal send from process to receive location
									var isSolicitResponse = Strings.Compare(DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#IsSolicitResponse"), "true", true);

									// A missing IsSolicitResponse value, or one not matching
									// "true", takes the else branch and adds the fire-and-forget
									// flag.
									if (isSolicitResponse)
									{
										// Inbound message later responded by a Send Port
										newValue |= EventDirection.MessageExchangePatternDirectionOutSendPortResponse;
									}
									else
									{
										// Inbound message
										newValue |= EventDirection.MessageExchangePatternDirectionOutReceivePortFireAndForget;
									}
								}
								else if (newValue == EventDirection.MessageExchangePatternDirectionInSendPort && messageExchangePatternStringValue == 4)
								{
									// A missing InterchangeSequenceNumber selects the
									// orchestration flag; any value there selects the out send
									// port flag.
									if (string.IsNullOrEmpty(DataDictionary.GetStringValueFromDictionary(contextProperties, "http://schemas.microsoft.com/BizTalk/2003/system-properties#InterchangeSequenceNumber")))
									{
										// Send port that triggered the Orchestration
										newValue |= EventDirection.MessageExchangePatternDirectionInSendPortOrchestration;
									}
									else
									{
										// Itinerary Asynchronous Inbound message from Receive Location
										newValue |= EventDirection.MessageExchangePatternDirectionOutSendPort;
									}
								}
								else if (newValue == EventDirection.MessageExchangePatternDirectionInReceivePort && messageExchangePatternStringValue == 4)
								{
									// Itinerary Asynchronous Inbound message
									newValue |= EventDirection.MessageExchangePatternDirectionOutSendPortFireAndForget;
								}
							}

							// Returning here keeps the pattern-based value; the end-point-only
							// branches below run only when there is no context at all.
							messageToProcess.EventDirection = newValue;
							return;
						}
					}
				}
				else if(messageToProcess.EndPointDirection == Direction.Outbound)
				{
					if (newValue == EventDirection.MessageExchangePatternDirectionInSendPort)
					{
						// OneWay Asynchronous Outbound message
						newValue |= EventDirection.MessageExchangePatternDirectionInReceivePortFireAndForget;
					}

					// Message Exchange Pattern Out Receive Port
					if (newValue == EventDirection.MessageExchangePatternDirectionInReceivePort)
					{
						// OneWay Asynchronous Outbound message
						newValue |= EventDirection.MessageExchangePatternDirectionOutSendPortFireAndForget;
					}
				}
				else if (messageToProcess.EndPointDirection == Direction.Inbound)
				{
					if (newValue == EventDirection.MessageExchangePatternDirectionInSendPort)
					{
						// OneWay Asynchronous Inbound message
						newValue |= EventDirection.MessageExchangePatternDirectionOutSendPort;
					}
					else if (newValue == EventDirection.MessageExchangePatternDirectionInReceivePort)
					{
						// Unknown about the MessageExchangePattern
						newValue |= EventDirection.MessageExchangePatternDirectionOutReceivePortFireAndForget;
					}
				}

				messageToProcess.EventDirection = newValue;
			}
		}

		/// <summary>
		/// Sums the sizes of all bodies and returns null when the sum is 0, so an event whose
		/// bodies are all empty or unreadable has no size. For non-fragmented bodies a size that
		/// differs from the stored one is written back.
		/// </summary>
		private long? GetAndUpdateBodySize(EventToProcess messageToProcess)
		{
			long bodySize = 0;

			if (messageToProcess.BodiesToProcess != null)
			{
				foreach (BodyToProcess bodyToProcess in messageToProcess.BodiesToProcess)
				{
					try
					{
						// Uses the shared cached reader, so the same body is not fetched again by
						// message type detection or plugins.
						StreamReader streamReader = GetMessageStreamReader(messageToProcess, bodyToProcess);

						if (streamReader != null)
						{
							long size;

							// Fragmented bodies first try the stream length; if the stream cannot
							// report it, the full body is read again from its parts and its
							// character count is taken as the size.
							if (bodyToProcess.IsFragmented)
							{
								// Try find SeekPosition
								try
								{
									size = streamReader.BaseStream.Length;
								}
								catch
								{
									// Get Complete stream from fragmented content
									using(var messageDataPartStream = new MessageDataPartStream(this._connectionString, messageToProcess.MessageGUID.Value, this._domainUser, messageToProcess.LogDatabase))
									{
										using(var tempStreamReader = messageDataPartStream.GetMessageBodyStream())
										{
											size = tempStreamReader.ReadToEnd().Length;
										}
									}
								}
							}
							else
							{
								// The body is decompressed a second time only to inspect the
								// stream type: a DtaSpy BizTalk part stream reports its
								// uncompressed length directly, while any other stream is measured
								// through the cached reader.
								var s = DecompressorFactory.Decompressor.DecompressMessageStream(bodyToProcess.Body.Value);

								if (s.GetType() == typeof(DtaSpy.BizTalkMessagePartStream))
								{
									size = ((DtaSpy.BizTalkMessagePartStream)s).UncompressedLength;
								}
								else
								{
									size = streamReader.BaseStream.Length;
								}

								if (bodyToProcess.Size != size)
								{
									_messageDataManager.Update(messageToProcess.LogDatabase, messageToProcess.MessageGUID.Value, bodyToProcess.BodyId, size);
								}
							}

							// A body that throws anywhere in this block is skipped by the catch
							// below and adds nothing to the total.
							bodySize += size;
						}
					}
					catch (Exception)
					{
					}
				}
			}

			if (bodySize <= 0)
			{
				return null;
			}

			return bodySize;
		}

		/// <summary>
		/// Compresses the given dictionary with DTASpyCompressor and replaces the stored context of
		/// the message GUID in its log database; MessageGUID must have a value.
		/// </summary>
		private void SaveCompressedContext(EventToProcess messageToProcess, IDictionary<string, object> context)
		{
			byte[] compressedContext = new DTASpyCompressor().CompressContext(context);
			new MessageContexts(this._connectionString, this._domainUser).Update(compressedContext, messageToProcess.MessageGUID.Value, messageToProcess.LogDatabase);
		}

		/// <summary>
		/// Identifies and/or creates a Message type that the event belongs to
		/// </summary>
		/// <param name="logAuditHelper"></param>
		/// <param name="contextProperties"></param>
		/// <param name="messageToProcess"></param>
		/// <param name="daysToKeepMessageEventsDefault"></param>
		/// <param name="daysToKeepMessageDataDefault"></param>
		/// <returns>MessageTypeId or <code>0</code></returns>
		protected virtual int CreateMessageTypeIfNotExists(ref LogAuditHelper logAuditHelper, IDictionary<string, object> contextProperties, ref EventToProcess messageToProcess, int daysToKeepMessageEventsDefault, int daysToKeepMessageDataDefault)
		{
			// Resolution order: a name from the context (Gallerel key, CYNOVIK key, then BizTalk
			// key), else a name read from a body when the context asks for it, then the BizTalk
			// resolver for BizTalk log agents, starting from the stored original name. The
			// existing id is returned when the name is empty or unchanged; otherwise the type is
			// looked up or created. Any exception returns 0 after logging and auditing.
			string originalMessageTypeName = messageToProcess.OriginalMessageTypeName;

			try
			{
				var messageTypeName = originalMessageTypeName;

				string value = null;

				if (contextProperties != null)
				{
					// Gallerel Promoted Context Property (SDK, Pipeline or LOG Agent with plugin)
					value = DataDictionary.GetStringValueFromDictionary(contextProperties, Gallerel.Libraries.Contracts.LogRestApi.DefaultContextProperties.MessageTypeName);

					// IM,Log Agent Plugin if Gallerel Promoted Context Property was not found
					if (string.IsNullOrWhiteSpace(value))
					{
						value = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeName);
					}

					if (!string.IsNullOrWhiteSpace(value))
					{
						messageTypeName = value;
					}
					else
					{
						// BizTalk Context Property, promotion is done in code
						value = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeNameFromBizTalk);

						if (!string.IsNullOrWhiteSpace(value))
						{
							messageTypeName = value;
						}
					}
				}

				// Body detection and the BizTalk resolver run only when no context key supplied a
				// name; value is passed by ref so the resolver can also set it.
				if (string.IsNullOrWhiteSpace(value))
				{
					if (contextProperties != null)
					{
						var processMessageBody = DataDictionary.GetStringValueFromDictionary(contextProperties, Gallerel.Libraries.Contracts.LogRestApi.DefaultContextProperties.MessageTypeExtractFromBody);

						if (string.IsNullOrWhiteSpace(processMessageBody))
						{
							processMessageBody = DataDictionary.GetStringValueFromDictionary(contextProperties, DefaultContextProperties.MessageTypeExtractFromBody);
						}

						bool boolTemp;

						// The flag must parse as the boolean true, in any letter case; bodies are
						// tried in order and the first one yielding a name wins.
						if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0 && bool.TryParse(processMessageBody, out boolTemp) && boolTemp)
						{
							foreach (BodyToProcess bodyToProcess in messageToProcess.BodiesToProcess)
							{
								string temp;

								if (this.GetMessageTypeName(ref messageToProcess, bodyToProcess, out temp))
								{
									messageTypeName = temp;
									break;
								}
							}
						}
					}

					if (this._logAgentManager.IsLogAgentBizTalkLogAgent(messageToProcess.LogAgentValueId))
					{
						if (messageProcessingBizTalkHelper == null)
						{
							IServiceSettings settings = this._settings;
							messageProcessingBizTalkHelper = new MessageProcessingBizTalkHelper(ref settings, this._domainUser);
						}

						messageTypeName = messageProcessingBizTalkHelper.ResolveMessageTypeFromBizTalk(
							contextProperties,
							ref messageToProcess,
							originalMessageTypeName,
							messageTypeName,
							ref value);
					}
				}

				// An empty resolved name falls back to the id already on the event, or 0 when it
				// has none.
				if (string.IsNullOrWhiteSpace(messageTypeName))
				{
					if (messageToProcess.MessageTypeId.HasValue)
					{
						return (int)messageToProcess.MessageTypeId;
					}

					return 0; // No message type found, we set it to null
				}

				// If the name did not change and the event already has a positive id, that id is
				// kept without any lookup.
				if (messageToProcess.MessageTypeId  != null
					&& messageToProcess.MessageTypeId > 0
					&& messageTypeName == originalMessageTypeName)
				{
					return (int)messageToProcess.MessageTypeId;
				}

				// Otherwise the name is resolved through _messageTypes, creating the type in the
				// database with the default retention days on its first use; later events with the
				// same name reuse the cached id.
				if (!_messageTypes.ContainsKey(messageTypeName))
				{
					var id = new MessageTypes(_connectionString, _domainUser).CreateIfNotExists(messageTypeName, daysToKeepMessageEventsDefault, daysToKeepMessageDataDefault, (Guid)logAuditHelper.CorrelationId);
					_messageTypes.Add(messageTypeName, id);
				}
				return _messageTypes[messageTypeName];
			}
			catch (Exception exception)
			{
				var message = $"Failed to create and/or identify Message Type for EventId='{messageToProcess.EventId}', MessageGUID='{messageToProcess.MessageGUID}', OriginalMessageTypeName='{messageToProcess.OriginalMessageTypeName}'.";

				LogError(message, exception);

				this._auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Error));
				return 0;
			}
		}

		/// <summary>
		/// Tries to derive a type name from one body in the order XML, JSON, EDIFACT, returning
		/// true on the first success. Each attempt swallows its own errors so the next format is
		/// tried; false means no format produced a name.
		/// </summary>
		private bool GetMessageTypeName(ref EventToProcess messageToProcess, BodyToProcess bodyToProcess, out string messageTypeName)
		{
			messageTypeName = null;

			try
			{
				// XML
				try
				{
					// DTDs are ignored; a body that does not start as well-formed XML makes the
					// reader throw, which sends control to the JSON attempt.
					var xmlattributes = new XmlTextReader(this.GetMessageStreamReader(messageToProcess, bodyToProcess)) { DtdProcessing = DtdProcessing.Ignore };

					xmlattributes.MoveToContent();
					// The name joins namespace and local root name with '#', e.g. namespace
					// urn:orders and root Order give urn:orders#Order; without a namespace it is
					// just Order.
					messageTypeName = string.Format("{0}{1}{2}", xmlattributes.NamespaceURI, string.IsNullOrEmpty(xmlattributes.NamespaceURI) ? string.Empty : "#", xmlattributes.LocalName);
					messageToProcess.IsProbablyXML = true;

					return true;
				}
				catch (Exception)
				{
				}

				// The reader is fetched again, which rewinds the cached one to the start after the
				// XML attempt consumed part of it.
				var bodyString = this.GetMessageStreamReader(messageToProcess, bodyToProcess).ReadToEnd();

				// JSON
				try
				{
					// A body that parses as JSON is flagged even when it has no $schema value, and
					// then still falls through to the EDIFACT attempt.
					JToken jToken = JToken.Parse(bodyString);

					messageToProcess.IsProbablyJSON = true;

					var jSchema = jToken.SelectTokens(".$schema").Select(s => ((string)s).Trim()).Distinct().FirstOrDefault();

					if (!string.IsNullOrEmpty(jSchema))
					{
						messageTypeName = jSchema;
						return true;
					}
				}
				catch (Exception)
				{
				}

				// EDIFACT
				try
				{
					try
					{
						var segmentTerminator = "";

						// Bodies shorter than nine characters or not starting with UNA give the
						// parser an empty string instead of separators.
						if (bodyString.Length >= 9)
						{
							if (Strings.Compare(bodyString.Substring(0, 3), "UNA") && bodyString.Substring(0, 9).Length == 9)
							{
								// The UNA service string advice holds the separators, we need to supply it to the parser
								segmentTerminator = bodyString.Substring(0, 9);
							}
						}

						var ediParser = new EDIParser(segmentTerminator);
						IDictionary<string, string> result = ediParser.ParseEdifactUnhHeader(bodyString);

						if (result != null)
						{
							// The parse string is a system parameter cached for five minutes,
							// shared by all events.
							var ediMessageTypeParseString = _cache.GetOrAdd(
								SystemParameterKeys.EDIMessageTypeParseString,
								() => _systemParameterManager.GetByKey(
									SystemParameterKeys.EDIMessageTypeParseString).Value,
								DateTimeOffset.Now.AddMinutes(5));

							// The parse string uses field names as placeholders, which are turned
							// into format indexes 0 to 7 in the argument order below, so
							// "{MessageType}_{MessageVersionNumber}" becomes "{1}_{2}". The
							// sub-function name is replaced before "MessageType", so that
							// shorter replacement cannot change it.
							ediMessageTypeParseString = ediMessageTypeParseString
								.Replace("MessageTypeSubFunctionIdentification", "7")
								.Replace("MessageReferenceNumber", "0")
								.Replace("MessageType", "1")
								.Replace("MessageVersionNumber", "2")
								.Replace("MessageReleaseNumber", "3")
								.Replace("ControllingAgencyCoded", "4")
								.Replace("AssociationAssignedCode", "5")
								.Replace("CodeListDirectoryVersionNumber", "6");

							// E.g. a parse string of {1}_{2} with a header whose MessageType is
							// ORDERS and version is D gives the name ORDERS_D.
							messageTypeName = string.Format(
								ediMessageTypeParseString,
								result["MessageReferenceNumber"],
								result["MessageType"],
								result["MessageVersionNumber"],
								result["MessageReleaseNumber"],
								result["ControllingAgencyCoded"],
								result["AssociationAssignedCode"],
								result["CodeListDirectoryVersionNumber"],
								result["MessageTypeSubFunctionIdentification"]);

							if (!string.IsNullOrEmpty(messageTypeName))
							{
								return true;
							}
						}
					}
					catch (Exception)
					{
					}
				}
				catch (Exception exception)
				{
					LogError(
						string.Format("GetMessageTypeName: Failed to find Message Type. OriginalMessageType='{0}', IsFragmented='{1}', EventId='{2}'.", messageToProcess.OriginalMessageTypeName, bodyToProcess.IsFragmented, messageToProcess.EventId),
						exception);
				}
			}
			catch
			{
				// EDI Problems ignore
			}

			return false;
		}

		/// <summary>
		/// Collects values for expressions of type id 1, each of which names a context key, from
		/// the context. Values are formatted as strings and grouped by search field id in sets, so
		/// a repeated value is stored once. A missing key warns only for non-global expressions
		/// without SuppressWarnings; suppressed ones log at information level and global ones stay
		/// silent.
		/// </summary>
		protected virtual Dictionary<int, HashSet<string>> ExtractSearchFieldValuesFromContextKey(
			ref LogAuditHelper logAuditHelper, IList<SearchField> searchFields, EventToProcess messageToProcess,
			ref DefaultContextPropertyValues defaultContextPropertyValues, IDictionary<string, object> contextProperties)
		{
			var searchFieldValuesToInsert
				= new Dictionary<int, HashSet<string>>();

			// Find values from Context
			foreach (var searchFieldExpression in GetSearchFieldExpressions(searchFields, 1, defaultContextPropertyValues.MessageTypeId))
			{
				try
				{
					object value = null;

					// A null or blank context value counts the same as a missing key, since null
					// formats as an empty string.
					if (contextProperties != null && contextProperties.TryGetValue(searchFieldExpression.Expression, out value) && !string.IsNullOrWhiteSpace(String.Format("{0}", value)))
					{
						if (searchFieldValuesToInsert.ContainsKey(searchFieldExpression.SearchFieldId))
						{
							searchFieldValuesToInsert[searchFieldExpression.SearchFieldId].Add(String.Format("{0}", value));
						}
						else
						{
							searchFieldValuesToInsert.Add(searchFieldExpression.SearchFieldId,
								new HashSet<string>{string.Format("{0}", value)});
						}
					}
					else if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
					{
						defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

						var message = string.Format("The context key '{0}' could not be found in within Context Values, SearchFieldId='{1}', EventId='{2}'",
							searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, messageToProcess.EventId);

						LogWarning(message);
						_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Warning));
					}
					else if (!searchFieldExpression.IsGlobal)
					{
						var message = string.Format("The context key '{0}' could not be found in within Context Values, SearchFieldId='{1}', EventId='{2}'",
							searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, messageToProcess.EventId);

						LogInformation(message);
					}
				}
				catch (Exception exception)
				{
					// An error for one expression is logged and audited, and the loop moves on to
					// the next expression.
					defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

					var message = string.Format("Failed to extract context key '{0}' from Context Values, SearchFieldId='{1}', EventId='{2}', Error='{3}'",
						searchFieldExpression.Expression, searchFieldExpression.SearchFieldId, messageToProcess.EventId, exception.Message);
					
					LogError(message, exception);
					_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Error));
				}
			}

			return searchFieldValuesToInsert;
		}

		/// <summary>
		/// Failed is never downgraded; any other state becomes CompleteWithWarnings, e.g. Complete
		/// or CountOnly turn into CompleteWithWarnings.
		/// </summary>
		private ProcessingState SetCompletedWithWarnings(DefaultContextPropertyValues defaultContextPropertyValues)
		{
			return defaultContextPropertyValues.ProcessingState != ProcessingState.Failed
				? ProcessingState.CompleteWithWarnings
				: defaultContextPropertyValues.ProcessingState;
		}

		/// <summary>
		/// Runs every plugin expression that applies to the event's message type over each body in
		/// turn, adding to valuesList. With no bodies the plugins still run once with a null
		/// reader, so plugins that read only the context can contribute.
		/// </summary>
		public Dictionary<int, HashSet<string>> GetSearchFieldValuesFromPlugins(ref LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList,
			IList<SearchField> searchFields, EventToProcess messageToProcess,
			ref DefaultContextPropertyValues defaultContextPropertyValues, List<ProcessingPlugin> processingPlugin, IDictionary<string, object> contextProperties)
		{
			var messageTypeId = defaultContextPropertyValues.MessageTypeId;

			string cacheKey = $"GetSearchFieldExpressionsByMessageType_{messageTypeId}";

			// The expression list is cached for one minute per message type id; the key does not
			// include the plugin list, so within that minute the list built from the first plugin
			// list seen is reused.
			List<SearchFieldExpression> searchFieldExpressionsByMessageType = _cache.GetOrAdd(
				cacheKey,
				() => GetSearchFieldExpressionsByMessageType(searchFields, messageTypeId, processingPlugin),
				 DateTimeOffset.Now.AddMinutes(1));

			if (searchFieldExpressionsByMessageType.Count > 0)
			{
				if (messageToProcess.BodiesToProcess != null && messageToProcess.BodiesToProcess.Count > 0)
				{
					foreach (BodyToProcess bodyToProcess in messageToProcess.BodiesToProcess)
					{
						StreamReader streamReader = GetMessageStreamReader(messageToProcess, bodyToProcess);

						valuesList = ExtractSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList,
							messageToProcess, ref defaultContextPropertyValues, processingPlugin,
							searchFieldExpressionsByMessageType, streamReader, contextProperties);
					}
				}
				else
				{
					valuesList = ExtractSearchFieldValuesFromPlugins(ref logAuditHelper, valuesList,
						messageToProcess, ref defaultContextPropertyValues, processingPlugin,
						searchFieldExpressionsByMessageType, null, contextProperties);
				}
			}

			return valuesList;
		}

		/// <summary>
		/// Gathers, plugin by plugin in list order, the expressions of each plugin's type that
		/// apply to the message type, so plugin order sets the order in which expressions run. Each
		/// plugin's SearchFieldExpressionTypeId must have a value.
		/// </summary>
		List<SearchFieldExpression> GetSearchFieldExpressionsByMessageType(IList<SearchField> searchFields, int messageTypeId,
			List<ProcessingPlugin> pluginSearchFieldExpressionTypes)
		{
			List<SearchFieldExpression> result = new List<SearchFieldExpression>();

			foreach (var pluginSearchFieldExpressionType in pluginSearchFieldExpressionTypes)
			{
				foreach (var searchFieldExpression in GetSearchFieldExpressions(searchFields,
					pluginSearchFieldExpressionType.SearchFieldExpressionType.SearchFieldExpressionTypeId.Value,
					messageTypeId))

				{
					result.Add(searchFieldExpression);
				}
			}

			return result;
		}

		/// <summary>
		/// Feeds each expression to the first loaded plugin with the same type id. The body is
		/// copied once into a temporary buffer, and each plugin gets its own fresh copy positioned
		/// at 0, so a plugin that reads, moves or closes its stream cannot affect the next one. A
		/// missing plugin or a deleted expression type marks the event Failed.
		/// </summary>
		public Dictionary<int, HashSet<string>> ExtractSearchFieldValuesFromPlugins(ref LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList,
			EventToProcess messageToProcess,
			ref DefaultContextPropertyValues defaultContextPropertyValues, List<ProcessingPlugin> processingPlugins, List<SearchFieldExpression> pluginCollectionIdsForUdf, StreamReader streamReader, IDictionary<string, object> contextProperties)
		{
			using (MemoryStream temporaryMemoryStream = new MemoryStream())
			{
				if (streamReader != null)
				{
					// The source stream is rewound before and after copying so the copy is
					// complete and later readers of the cached reader start at the beginning.
					streamReader.BaseStream.Position = 0;
					streamReader.BaseStream.CopyTo(temporaryMemoryStream);
					streamReader.BaseStream.Position = 0;
				}

				foreach (var searchFieldExpression in pluginCollectionIdsForUdf)
				{
					ProcessingPlugin processingPlugin = processingPlugins.FirstOrDefault(p => p.Loaded && p.SearchFieldExpressionType.SearchFieldExpressionTypeId.Value == searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId);

					if (processingPlugin != null)
					{
						try
						{
							// IsDeleted flag must be respected here
							if (searchFieldExpression.SearchFieldExpressionType.IsDeleted)
							{
								// The expression is skipped and the event is Failed, even when
								// other expressions succeed.
								defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
								_auditManager.Save($"Gallerel Logging Service: The Search Field Expression Type '{searchFieldExpression.SearchFieldExpressionType.Name}' with id '{searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId}' is marked as deleted!", LogAuditLevel.Error);

								continue;
							}

							using (MemoryStream messageStreamToPlugin = new MemoryStream())
							{
								MemoryStream memoryStream = messageStreamToPlugin;

								if (streamReader != null)
								{
									temporaryMemoryStream.Position = 0;
									temporaryMemoryStream.CopyTo(memoryStream);
									memoryStream.Position = 0;
								}
								else
								{
									// With no body, plugins get null instead of an empty stream;
									// the using block still disposes the unused buffer.
									memoryStream = null;
								}

								// Dispatch compares the plugin class's direct base type; a plugin
								// derived from one of these bases through an intermediate class
								// matches none of them and contributes nothing.
								var searchFieldExpressionTypeBaseType = processingPlugin.Plugin.GetType().BaseType;

								var searchFieldExpressionSingleValueType = typeof(CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.SearchFieldExpressionType);
								var searchFieldExpressionMultipleValueType = typeof(SearchFieldMultipleValuesExpressionType);
								var searchFieldContextBodyType = typeof(SearchFieldContextBodyExpressionType);
								var searchFieldContextBodyMultipleType = typeof(SearchFieldContextBodyMultipleExpressionType);
								var searchFieldContextBodyResolverType = typeof(SearchFieldContextBodyResolverExpressionType);

								if (searchFieldExpressionTypeBaseType == searchFieldExpressionSingleValueType) // Single Value Search Field Expression
								{
									if (streamReader != null)
									{
										// Single-value and multiple-values plugins need a body, so
										// with a null reader they are skipped without a warning.
										valuesList = GetValueFromSingleValuePlugin(ref logAuditHelper, valuesList, searchFieldExpression, processingPlugin.Plugin, memoryStream, ref defaultContextPropertyValues);
									}
								}
								else if (searchFieldExpressionTypeBaseType == searchFieldExpressionMultipleValueType) // Multiple Values Search Field Expression
								{
									// Requires a stream!
									if (streamReader != null)
									{
										valuesList = GetValueFromMultipleValuesPlugin(ref logAuditHelper, valuesList, searchFieldExpression, processingPlugin.Plugin, memoryStream, ref defaultContextPropertyValues);
									}
								}
								else
								{
									// UDF
									var contextPropertiesArray = contextProperties == null || contextProperties.Count == 0 ? new KeyValuePair<string, object>[] { } : new KeyValuePair<string, object>[contextProperties.Count];

									if (contextProperties != null)
									{
										contextProperties.CopyTo(contextPropertiesArray, 0);
									}

									// Resolver-type plugins are called exactly like context-body
									// plugins.
									if (searchFieldExpressionTypeBaseType == searchFieldContextBodyType || searchFieldExpressionTypeBaseType == searchFieldContextBodyResolverType)
									{
										valuesList = GetValueFromContextBodyPlugin(ref logAuditHelper, valuesList, processingPlugin.Plugin, searchFieldExpression, memoryStream, contextPropertiesArray.ToDictionary(kvp => kvp.Key, kvp => kvp.Value), ref defaultContextPropertyValues);
									}
									else if (searchFieldExpressionTypeBaseType == searchFieldContextBodyMultipleType)
									{
										valuesList = GetValueFromContextBodyMultiplePlugin(ref logAuditHelper, valuesList, searchFieldExpression, processingPlugin.Plugin, memoryStream, ref defaultContextPropertyValues, contextPropertiesArray.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
									}
								}
							}
						}
						catch (Exception exception)
						{
							// Any exception from a plugin downgrades the event to
							// CompleteWithWarnings, unless the expression is global or suppresses
							// warnings. An earlier Failed state is kept by
							// SetCompletedWithWarnings.
							if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
							{
								defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

								if (!this._isTest)
								{
									var message = $"Gallerel Logging Service: Failed to extract value during process of message from log server='{messageToProcess.LogDatabase.Server}'. Log database='{messageToProcess.LogDatabase.Database}'. MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. OriginalMessageTypeName='{messageToProcess.OriginalMessageTypeName}'. EventId='{messageToProcess.EventId}', MessageGUID='{messageToProcess.MessageGUID}'. SearchFieldExpressionId='{searchFieldExpression.SearchFieldId}', Plugin Name='{processingPlugin.Plugin.Name}', Plugin Guid={processingPlugin.Plugin.PluginGUID}' Exception details: {exception.ToString()}";

									LogError(message, exception);

									_auditManager.Save(message, LogAuditLevel.Error);
								}
							}
						}
					}
					else
					{
						// No loaded plugin for the type marks the event Failed regardless of
						// IsGlobal or SuppressWarnings.
						defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;

						if (!this._isTest)
						{
							string message = $"Gallerel Logging Service: Failed to extract value during process of message from log server='{messageToProcess.LogDatabase.Server}'. Log database='{messageToProcess.LogDatabase.Database}'. MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. OriginalMessageTypeName='{messageToProcess.OriginalMessageTypeName}'. EventId='{messageToProcess.EventId}', MessageGUID='{messageToProcess.MessageGUID}'. SearchFieldExpressionId='{searchFieldExpression.SearchFieldId}', Exception details: The plugin with id='{searchFieldExpression.SearchFieldExpressionType.SearchFieldExpressionTypeId}' is not available on the server.";
							LogError(message);
							_auditManager.Save(message, LogAuditLevel.Error);
						}
					}
				}
			}

			return valuesList;
		}

		/// <summary>
		/// Common signature for the plugin calls, so they can run through BeginInvoke and be waited
		/// on with a timeout.
		/// </summary>
		delegate object PluginWorkDelegate(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin);

		/// <summary>
		/// Casts to the multiple-values interface; the cast throws if the plugin does not implement
		/// it.
		/// </summary>
		private List<string> DoWorkGetValueFromMultipleValuesPlugin(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin)
		{
			return ((ISearchFieldMultipleValuesExpressionType)plugin).ExtractValuesFromMessage(expression, messageStreamToPlugin);
		}

		/// <summary>
		/// Casts to the context-body interface and passes both the context copy and the stream,
		/// which may be null.
		/// </summary>
		private HashSet<string> DoWorkGetValueFromContextBodyPlugin(ISearchFieldExpressionTypeBase plugin, string expression, IDictionary<string, object> contextPropertiesToPlugin, MemoryStream messageStreamToPlugin)
		{
			return ((ISearchFieldContextBodyExpressionType)plugin).ExtractValuesFromEvent(expression, contextPropertiesToPlugin, messageStreamToPlugin);
		}

		/// <summary>
		/// Runs the plugin asynchronously and waits at most 30,000 ms, i.e. 30 seconds. A timeout
		/// or a plugin load reference error marks the event Failed; any other exception is only
		/// remembered for the warning. If no non-blank value came back and the expression is
		/// neither global nor suppressed, the event gets warnings and, outside tests, the warning
		/// includes the remembered error.
		/// </summary>
		private Dictionary<int, HashSet<string>> GetValueFromContextBodyPlugin(ref LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, ISearchFieldExpressionTypeBase plugin, SearchFieldExpression searchFieldExpression, MemoryStream messageStreamToPlugin, IDictionary<string, object> contextPropertiesToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues)
		{
			HashSet<string> foundValues = null;
			var numberOfValues = 0;
            string exceptionMessage = string.Empty;
			try
			{
				PluginWorkDelegate pwd = DoWorkGetValueFromContextBodyPlugin;

				IAsyncResult pluginIasyncResult = pwd.BeginInvoke(plugin, searchFieldExpression.Expression, contextPropertiesToPlugin, messageStreamToPlugin, null, null);

				// If the call already finished no wait is needed; otherwise the wait returns after
				// completion or after 30 seconds, and the second IsCompleted check tells which.
				if (!pluginIasyncResult.IsCompleted)
				{
					pluginIasyncResult.AsyncWaitHandle.WaitOne(30000, false);

					if (!pluginIasyncResult.IsCompleted)
					{
						throw new TimeoutException($"Timeout during extraction of data from plugin");
					}
				}

				// EndInvoke returns the plugin's result or rethrows its exception, which the
				// catches below sort.
				foundValues = (HashSet<string>)pwd.EndInvoke(pluginIasyncResult);
			}
			catch (PluginLoadReferenceException exception)
			{
				this.LogError($"Problem with plugin '{plugin.Name}'", exception);
				defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                exceptionMessage = exception.Message;
			}
			catch (TimeoutException exception)
			{
				defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                exceptionMessage = exception.Message;
            }
			catch (Exception exception)
			{
				exceptionMessage = exception.Message;
			}

			// Check plugins for values!
			if (foundValues != null)
			{
				// Blank values are dropped and do not count; duplicates collapse in the set but
				// still count, e.g. results A, A and a blank give numberOfValues 2.
				foreach (string value in foundValues)
				{
					if (!string.IsNullOrWhiteSpace(value))
					{
						if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
						{
							valuesList[searchFieldExpression.SearchFieldId].Add(value);
						}
						else
						{
							valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string>{value});
						}

						numberOfValues += 1;
					}
				}
			}

			if (numberOfValues == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
			{
				defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

				if (!this._isTest)
				{
                    // The error text is appended only when one was captured.
                    exceptionMessage = exceptionMessage == string.Empty ? string.Empty : $", Error='{exceptionMessage}'";
					var message = $"No values were extracted using plugin '{plugin.Name}', Expression='{searchFieldExpression.Expression}', SearchFieldId='{searchFieldExpression.SearchFieldId}', MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. {exceptionMessage}";
					LogWarning(message);

					_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Warning));
				}
			}

			return valuesList;
		}

		/// <summary>
		/// Uses multiple values from SearchFieldExpressionType and adds values to datastructure.
		/// </summary>
		/// <param name="logAuditHelper"></param>
		/// <param name="valuesList"></param>
		/// <param name="searchFieldExpression"></param>
		/// <param name="plugin"></param>
		/// <param name="messageStreamToPlugin"></param>
		/// <param name="defaultContextPropertyValues"></param>
		/// <returns></returns>
		private Dictionary<int, HashSet<string>> GetValueFromMultipleValuesPlugin(ref LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, SearchFieldExpression searchFieldExpression, ISearchFieldExpressionTypeBase plugin, MemoryStream messageStreamToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues)
		{
			// Same flow as GetValueFromContextBodyPlugin, with the same 30 second wait and the
			// same state rules, but the plugin receives only the stream and null for the context.
			List<string> foundValues = null;
			var numberOfValues = 0;
            string exceptionMessage = string.Empty;

			try
			{
				PluginWorkDelegate pwd = DoWorkGetValueFromMultipleValuesPlugin;

				// Invoke
				IAsyncResult pluginIasyncResult = pwd.BeginInvoke(plugin, searchFieldExpression.Expression, null, messageStreamToPlugin, null, null);

				// Check wait for completion
				if (!pluginIasyncResult.IsCompleted)
				{
					pluginIasyncResult.AsyncWaitHandle.WaitOne(30000, false);

					if (!pluginIasyncResult.IsCompleted)
					{
						throw new TimeoutException($"Timeout during extraction of data from plugin");
					}
				}

				foundValues = (List<string>)pwd.EndInvoke(pluginIasyncResult);
			}
			catch (PluginLoadReferenceException exception)
			{
				this.LogError($"Problem with plugin '{plugin.Name}'", exception);
				defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                exceptionMessage = exception.Message;
            }
			catch (TimeoutException exception)
			{
				defaultContextPropertyValues.ProcessingState = ProcessingState.Failed;
                exceptionMessage = exception.Message;
            }
			catch (Exception exception)
			{
				exceptionMessage = exception.Message;
			}

			// Check plugins for values!
			if (foundValues != null)
			{
				foreach (string value in foundValues)
				{
					if (!string.IsNullOrWhiteSpace(value))
					{
						if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
						{
							valuesList[searchFieldExpression.SearchFieldId].Add(value);
						}
						else
						{
							valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string>{value});
							
						}
						numberOfValues += 1;
					}
				}
			}

			if (numberOfValues == 0 && !searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings)
			{
				defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

				if (!this._isTest)
				{
					exceptionMessage = string.IsNullOrWhiteSpace(exceptionMessage) ? string.Empty : $", Error='{exceptionMessage}'";
					var message = $"No values were extracted using plugin '{plugin.Name}', Expression='{searchFieldExpression.Expression}', SearchFieldId='{searchFieldExpression.SearchFieldId}', MessageTypeId='{defaultContextPropertyValues.MessageTypeId}'. {exceptionMessage}";
					LogWarning(message);

					_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Warning));
				}
			}

			return valuesList;
		}

		private static T Execute<T>(Func<T> func, int timeout)
		{
			T result;
			TryExecute(func, timeout, out result);
			return result;
		}

		private static bool TryExecute<T>(Func<T> func, int timeout, out T result)
		{
			var value = default(T);

			var thread = new Thread(() => value = func.Invoke());

			thread.Start();
			var success = thread.Join(timeout);

			if (!success) thread.Abort();

			result = value;
			return success;
		}

		/// <summary>
		/// Uses a single value from SearchFieldExpressionType and adds values to datastructure.
		/// </summary>
		/// <param name="logAuditHelper"></param>
		/// <param name="valuesList"></param>
		/// <param name="searchFieldExpression"></param>
		/// <param name="plugin"></param>
		/// <param name="messageStreamToPlugin"></param>
		/// <param name="defaultContextPropertyValues"></param>
		/// <returns></returns>
		private Dictionary<int, HashSet<string>> GetValueFromSingleValuePlugin(ref LogAuditHelper logAuditHelper, Dictionary<int, HashSet<string>> valuesList, SearchFieldExpression searchFieldExpression, ISearchFieldExpressionTypeBase plugin, MemoryStream messageStreamToPlugin, ref DefaultContextPropertyValues defaultContextPropertyValues)
		{
			// Called synchronously without a timeout; exceptions are not caught here and reach the
			// catch in ExtractSearchFieldValuesFromPlugins, which applies its own warning rule. A
			// blank result warns unless the expression is global or suppresses warnings.
			string foundValue = ((ISearchFieldExpressionType)plugin).ExtractValueFromMessage(searchFieldExpression.Expression, messageStreamToPlugin);

			if (!String.IsNullOrWhiteSpace(foundValue))
			{
				if (valuesList.ContainsKey(searchFieldExpression.SearchFieldId))
				{
					valuesList[searchFieldExpression.SearchFieldId].Add(foundValue);
				}
				else
				{
					valuesList.Add(searchFieldExpression.SearchFieldId, new HashSet<string>{foundValue});
				}
			}
			else if (!searchFieldExpression.IsGlobal && !searchFieldExpression.SuppressWarnings) // Do NOT Log about missing resolvers
			{
				defaultContextPropertyValues.ProcessingState = SetCompletedWithWarnings(defaultContextPropertyValues);

				var message = $"No value could not be extracted using plugin '{plugin.Name}', Expression='{searchFieldExpression.Expression}' SearchFieldId='{searchFieldExpression.SearchFieldId}'.";
				LogWarning(message);

				_auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Warning));
			}

			return valuesList;
		}

		private Dictionary<int, HashSet<string>> VerifyAndUpdateDataTypes(
			ref LogAuditHelper logAuditHelper, IList<SearchField> searchFields,
			EventToProcess messageToProcess, ref DefaultContextPropertyValues defaultContextPropertyValues,
			Dictionary<int, HashSet<string>> searchFieldValuesToInsert)
		{
			// Checks each collected value against its search field's data type. Values that do not
			// parse are removed with a warning, and decimals written with a comma and parseable
			// GUIDs are swapped for normalized forms. Changes are gathered first and applied after
			// the loops, because changing a HashSet while enumerating it throws.
			var valuesToDelete = new Dictionary<int, HashSet<string>>();
			var valuesToReplace = new Dictionary<int, ReplacSearchFieldValues>();

			SearchField searchField = null;
			int searchFieldId = 0;

			foreach (var kvp in searchFieldValuesToInsert)
			{
				KnownSearchFieldDataTypes? knownSearchFieldDataType;

				// searchField is looked up again only when the key changes; First throws if a key
				// has no matching field in searchFields.
				if (searchField == null || searchField.SearchFieldId != kvp.Key)
				{
					searchField =
						searchFields.Where(sf => sf.SearchFieldId == kvp.Key).First();
					searchFieldId = (int)searchField.SearchFieldId;
				}

				knownSearchFieldDataType = searchField.GetKnownSearchFieldDataType();

				foreach (string searchfieldValueString in kvp.Value)
				{
					// Data types without a case here, or a null type, pass through unchecked.
					switch (knownSearchFieldDataType)
					{
						case KnownSearchFieldDataTypes.Integer:
							int intTemp;
							// E.g. 42 passes, while 4.2 or 99999999999, beyond the int range,
							// fails to parse and is removed.
							if (!int.TryParse(searchfieldValueString, out intTemp))
							{
								if (valuesToDelete.ContainsKey(searchFieldId))
								{
									valuesToDelete[searchFieldId].Add(searchfieldValueString);
								}
								else
								{
									valuesToDelete.Add(searchFieldId,
										new HashSet<string> {searchfieldValueString});
								}

								defaultContextPropertyValues.ProcessingState =
									SetCompletedWithWarnings(defaultContextPropertyValues);

								var message = string.Format(
									"Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Integer",
									searchField.Name, searchField.SearchFieldId, messageToProcess.EventId,
									searchfieldValueString);

								LogWarning(message);

								// Type warnings are audited with the InProgress status, unlike the
								// Failed status used for missing values elsewhere.
								_auditManager.Save(logAuditHelper.CreateLog(
									message, LogAuditStatus.InProgress,
									LogAuditLevel.Warning));
							}

							break;
						case KnownSearchFieldDataTypes.LongInteger:
							long longTemp;
							if (!long.TryParse(searchfieldValueString, out longTemp))
							{
								if (valuesToDelete.ContainsKey(searchFieldId))
								{
									valuesToDelete[searchFieldId].Add(searchfieldValueString);
								}
								else
								{
									valuesToDelete.Add(searchFieldId,
										new HashSet<string> {searchfieldValueString});
								}

								defaultContextPropertyValues.ProcessingState =
									SetCompletedWithWarnings(defaultContextPropertyValues);

								var message = String.Format(
									"Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Long Integer",
									searchField.Name, searchField.SearchFieldId, messageToProcess.EventId,
									searchfieldValueString);

								LogWarning(message);

								_auditManager.Save(logAuditHelper.CreateLog(
									message, LogAuditStatus.InProgress,
									LogAuditLevel.Warning));
							}

							break;
						case KnownSearchFieldDataTypes.Real2Decimals:
							float floatTemp;
							// A value that parses and contains a comma is replaced by the same
							// text with dots; whether 3,14 parses depends on the current culture,
							// and if it does it becomes 3.14.
							if (float.TryParse(searchfieldValueString, out floatTemp))
							{
								if (searchfieldValueString.IndexOf(',') > -1)
								{
									if (valuesToReplace.ContainsKey(searchFieldId))
									{
										valuesToReplace[searchFieldId].Old.Add(searchfieldValueString);

										valuesToReplace[searchFieldId].New
											.Add(searchfieldValueString.Replace(',', '.'));
									}
									else
									{
										valuesToReplace.Add(searchFieldId,
											new ReplacSearchFieldValues
											{
												Old = new HashSet<string> {searchfieldValueString},
												New = new HashSet<string>
												{
													searchfieldValueString.Replace(',', '.')
												}
											});
									}
								}
							}
							else if (!float.TryParse(searchfieldValueString.Replace('.', ','), out floatTemp))
							{
								// Reached only when both the original text and the text with dots
								// turned into commas fail to parse; a value that parses only after
								// that swap is kept unchanged.
								if (valuesToDelete.ContainsKey(searchFieldId))
								{
									valuesToDelete[searchFieldId].Add(searchfieldValueString);
								}
								else
								{
									valuesToDelete.Add(searchFieldId,
										new HashSet<string> {searchfieldValueString});
								}

								defaultContextPropertyValues.ProcessingState =
									SetCompletedWithWarnings(defaultContextPropertyValues);

								var message = string.Format(
									"Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Real number with 2 decimals",
									searchField.Name, searchField.SearchFieldId, messageToProcess.EventId,
									searchfieldValueString);

								LogWarning(message);

								_auditManager.Save(logAuditHelper.CreateLog(
									message, LogAuditStatus.InProgress,
									LogAuditLevel.Warning));
							}

							break;
						case KnownSearchFieldDataTypes.GUID:
							Guid guidTemp;

							string guidString = searchfieldValueString;

							// Every parseable GUID is stored in the Guid.ToString form, lowercase
							// with hyphens, so a braced or upper-case form is swapped; a value
							// already in that form is removed and added back, leaving it as it
							// was.
							if (Guid.TryParse(guidString, out guidTemp))
							{
								if (valuesToReplace.ContainsKey(searchFieldId))
								{
									valuesToReplace[searchFieldId].Old.Add(guidString);
									valuesToReplace[searchFieldId].New.Add(guidTemp.ToString());
								}
								else
								{
									valuesToReplace.Add(searchFieldId,
										new ReplacSearchFieldValues
										{
											Old = new HashSet<string> {guidString},
											New = new HashSet<string>{guidTemp.ToString()}
										});
								}
							}
							else
							{
								if (valuesToDelete.ContainsKey(searchFieldId))
								{
									valuesToDelete[searchFieldId].Add(guidString);
								}
								else
								{
									valuesToDelete.Add(searchFieldId,
										new HashSet<string> { guidString });
								}

								defaultContextPropertyValues.ProcessingState =
									SetCompletedWithWarnings(defaultContextPropertyValues);

								var message = string.Format(
									"Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an GUID",
									searchField.Name, searchField.SearchFieldId, messageToProcess.EventId,
									searchfieldValueString);

								LogWarning(message);

								_auditManager.Save(logAuditHelper.CreateLog(
									message, LogAuditStatus.InProgress,
									LogAuditLevel.Warning));
							}

							break;
						case KnownSearchFieldDataTypes.Double:
							double doubleTemp;
							// Same comma handling as Real2Decimals, using double parsing.
							if (double.TryParse(searchfieldValueString, out doubleTemp))
							{
								if (searchfieldValueString.IndexOf(',') > -1)
								{
									if (valuesToReplace.ContainsKey(searchFieldId))
									{
										valuesToReplace[searchFieldId].Old.Add(searchfieldValueString);

										valuesToReplace[searchFieldId].New
											.Add(searchfieldValueString.Replace(',', '.'));
									}
									else
									{
										valuesToReplace.Add(searchFieldId,
											new ReplacSearchFieldValues
											{
												Old = new HashSet<string> {searchfieldValueString},
												New = new HashSet<string>
												{
													searchfieldValueString.Replace(',', '.')
												}
											});
									}
								}
							}
							else if (!double.TryParse(searchfieldValueString.Replace('.', ','),
								out doubleTemp))
							{
								if (valuesToDelete.ContainsKey(searchFieldId))
								{
									valuesToDelete[searchFieldId].Add(searchfieldValueString);
								}
								else
								{
									valuesToDelete.Add(searchFieldId,
										new HashSet<string>
										{searchfieldValueString});
								}

								defaultContextPropertyValues.ProcessingState =
									SetCompletedWithWarnings(defaultContextPropertyValues);

								var message = string.Format(
									"Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not of a Double Data Type",
									searchField.Name, searchField.SearchFieldId, messageToProcess.EventId,
									searchfieldValueString);

								LogWarning(message);

								_auditManager.Save(logAuditHelper.CreateLog(
									message, LogAuditStatus.InProgress,
									LogAuditLevel.Warning));
							}

							break;
						case KnownSearchFieldDataTypes.DateTimeOffset:
							DateTimeOffset dateTimeOffset;

							// DateTimeOffset values are only checked, never normalized; the
							// accepted formats follow the current culture.
							if (!DateTimeOffset.TryParse(searchfieldValueString, out dateTimeOffset))
							{
								if (valuesToDelete.ContainsKey(searchFieldId))
								{
									valuesToDelete[searchFieldId].Add(searchfieldValueString);
								}
								else
								{
									valuesToDelete.Add(searchFieldId,
										new HashSet<string>
										{searchfieldValueString});
								}

								defaultContextPropertyValues.ProcessingState =
									SetCompletedWithWarnings(defaultContextPropertyValues);

								var message = string.Format(
									"Failed to extract value for Search Field '{0}', SearchFieldId='{1}', EventId='{2}', Value '{3}' is not an Date time with offset",
									searchField.Name, searchField.SearchFieldId, messageToProcess.EventId,
									searchfieldValueString);

								LogWarning(message);

								_auditManager.Save(logAuditHelper.CreateLog(
									message, LogAuditStatus.InProgress,
									LogAuditLevel.Warning));
							}

							break;
						default:
							break;
					}
				}
			}

			// Deletes are applied before replacements; a value is deleted or replaced, never both,
			// because each value takes only one branch.
			foreach (var kvp in valuesToDelete)
			{
				searchFieldValuesToInsert[kvp.Key].ExceptWith(valuesToDelete[kvp.Key]);
			}

			foreach (var kvp in valuesToReplace)
			{
				// E.g. Old {3,14} and New {3.14} turn {3,14, 7} into {7, 3.14}; if 3.14 was
				// already present the set keeps one copy.
				searchFieldValuesToInsert[kvp.Key].ExceptWith(valuesToReplace[kvp.Key].Old);
				searchFieldValuesToInsert[kvp.Key].UnionWith(valuesToReplace[kvp.Key].New);
			}

			return searchFieldValuesToInsert;
		}

		/// <summary>
		/// Pairs the original texts with their normalized replacements for one search field; the
		/// two sets are applied as wholes, not matched item by item.
		/// </summary>
		private struct ReplacSearchFieldValues
		{
			public HashSet<string> Old;
			public HashSet<string> New;
		}

		/// <summary>
		/// Returns a reusable StreamReader for MessageData values
		/// </summary>
		/// <param name="messageToProcess"></param>
		/// <param name="bodyToProcess"></param>
		/// <returns></returns>
		private StreamReader GetMessageStreamReader(EventToProcess messageToProcess, BodyToProcess bodyToProcess)
		{
			// The key joins message GUID, body id and log database id, so the same body id in
			// another message or log database is not mistaken for the cached one.
			string bodyCacheId = $"{messageToProcess.MessageGUID}-{bodyToProcess.BodyId}-{messageToProcess.LogDatabase.LogDatabaseId}";

			// Only one body is cached at a time. The reader is reused only while its stream is
			// readable and seekable; a reader whose stream a caller has closed fails the check and
			// is rebuilt.
			if (_cachedMessageBody != null && string.Compare(_cachedMessageBodyId, bodyCacheId) == 0 && _cachedMessageBody.BaseStream.CanRead && _cachedMessageBody.BaseStream.CanSeek)
			{
				_cachedMessageBody.BaseStream.Position = 0;
				// The reader buffers characters ahead, so after rewinding, DiscardBufferedData is
				// needed or the next read would return stale buffered text instead of the body's
				// start.
				_cachedMessageBody.DiscardBufferedData();
				return _cachedMessageBody;
			}

			StreamReader result;

			if (bodyToProcess.IsFragmented)
			{
				// Fragmented bodies are assembled from their stored parts through
				// MessageDataPartStream.
				result = new MessageDataPartStream(this._connectionString, messageToProcess.MessageGUID.Value, this._domainUser, messageToProcess.LogDatabase).GetMessageBodyStream();
			}
			else
			{
				// A missing or SQL-null body yields null, which is cached too; the null fails the
				// reuse check, so the next call for that body builds again.
				if (bodyToProcess.Body == (byte[])null || bodyToProcess.Body.IsNull)
				{
					result = null;
				}
				else
				{
					result = DecompressorFactory.Decompressor.DecompressMessageStreamReader(bodyToProcess.Body.Value);
				}
			}

			this._cachedMessageBodyId = bodyCacheId;
			this._cachedMessageBody = result;

			return this._cachedMessageBody;
		}

		protected virtual List<SearchFieldExpression> GetSearchFieldExpressions(IList<SearchField> searchFields, int searchFieldExpressionTypeId, int messageTypeId)
		{
			// Returns, across all search fields, the expressions of the given type that are global
			// or linked to the message type; e.g. for type 1 and message type 7, an expression of
			// type 1 tied only to message type 9 is left out unless it is global.
			return searchFields.SelectMany(sf => sf.SearchFieldExpressions.Where(sfe => sfe.SearchFieldExpressionType.SearchFieldExpressionTypeId == searchFieldExpressionTypeId && (sfe.IsGlobal || sfe.MessageTypes.Any(mt => mt.MessageTypeId == messageTypeId)))).ToList();
		}

	}
}
