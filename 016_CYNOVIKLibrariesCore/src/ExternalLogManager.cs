/*
 * Stores one externally produced event together with its message bodies and context. Bodies are
 * unpacked and re-compressed, context values are compressed, and the log agent, endpoint and
 * message type are found or created through cache entries that last five minutes. Then body
 * chunks, context and event are inserted inside one transaction scope. The data managers are
 * created lazily by reflection on first use and reused after that. Every Log overload ends up in
 * the list-of-bodies version, and a failure at any step is rethrown as a LogAPIException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using CYNOVIK.Libraries.Core.Exceptions;
using CYNOVIK.Libraries.Packager;
using CYNOVIK.Libraries.Utils;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using VALRITO.Libraries.Common.Cache;
using VALRITO.Libraries.Common.Generic;
using LazyCache;

namespace CYNOVIK.Libraries.Core
{
    public class ExternalLogManager
    {
        private readonly string connectionString;
        private readonly string domainUser;
        /// <summary>
        /// Built over the cache that CacheManager returns for this connection string; the three
        /// lookup helpers store their results here.
        /// </summary>
        internal readonly IAppCache _cache;

        private MessageDataManager privateMessageDataManager;
        /// <summary>
        /// Each manager property goes through GetManager, so each manager is created only when
        /// first read and then reused by this instance.
        /// </summary>
        internal MessageDataManager MessageDataManager => GetManager(ref privateMessageDataManager);

        private MessageContextManager privateMessageContextManager;
        internal MessageContextManager MessageContextManager => GetManager(ref privateMessageContextManager);

        private EventManager privateEventManager;
        internal EventManager EventManager => GetManager(ref privateEventManager);

        private LogPointManager privateLogPointManager;
        internal LogPointManager LogPointManager => GetManager(ref privateLogPointManager);

        private MessageTypeManager privateMessageTypeManager;
        internal MessageTypeManager MessageTypeManager => GetManager(ref privateMessageTypeManager);

        private EndPointManager privateEndPointManager;
        internal EndPointManager EndPointManager => GetManager(ref privateEndPointManager);

        private LogAgentManager privateLogAgentManager;
        internal LogAgentManager LogAgentManager => GetManager(ref privateLogAgentManager);

        /// <summary>
        /// Re-compresses message bodies and context into the form the data managers store.
        /// </summary>
        private readonly DTASpyCompressor _compressor;

        public ExternalLogManager(string databaseConnectionString, string domainUser)
        {
            connectionString = databaseConnectionString;
            this.domainUser = domainUser;
            _compressor = new DTASpyCompressor();
            _cache = new CachingService(CacheManager.Instance.GetCache(databaseConnectionString));
        }

        /// <summary>
        /// Uses reflection to build T from the constructor that takes the connection string and the
        /// domain user. A type without that constructor fails here the first time its property is
        /// read. The result is kept in the field passed by ref.
        /// </summary>
        private T GetManager<T>(ref T privateManager)
        {
            if(privateManager == null)
            {
                var manager = Activator.CreateInstance(typeof(T), connectionString, domainUser);
                privateManager = (T) manager;
            }
            return privateManager;
        }

        /// <summary>
        /// Obsolete with error set to true, so calls fail to build; the optimisticLogAgent flag is
        /// ignored and the call goes on to the four-argument overload.
        /// </summary>
        [Obsolete("Use Log and log agent value id set correct", true)]
        public Guid? Log(Event externalEvent, byte[] body, IDictionary<string, string> context, int logAgentValueId, bool optimisticLogAgent = true)
        {

            return Log(externalEvent, body, context, logAgentValueId);
        }

        /// <summary>
        /// Copies the value id into AgentSourceId, which the main Log path uses as the log agent's
        /// value id.
        /// </summary>
        [Obsolete("Use Log and log agent value id set correct", true)]
        public Guid? Log(Event externalEvent, byte[] body, IDictionary<string, string> context, int logAgentValueId)
        {
            externalEvent.AgentSourceId = logAgentValueId;
            return Log(externalEvent, body, context);
        }

        public Guid? Log(Event externalEvent, byte[] body, IDictionary<string, string> context)
        {
            var bodies = new List<byte[]>();
            // A null body becomes an empty list, so the event is saved without any message data.
            if(body != null) bodies.Add(body);
            return Log(externalEvent, bodies, context);
        }

        /// <summary>
        /// Returns the event id from EventManager.Save. Rows for the log agent, endpoint and
        /// message type may be created before the transaction opens, but nothing from the body,
        /// context or event is committed unless all of those inserts succeed.
        /// </summary>
        public Guid? Log(Event externalEvent, List<byte[]> bodies, IDictionary<string, string> context)
        {
            // A single correlation id is shared by every lookup-and-create call for this event.
            var correlationId = SequentialGuid.NewSequentialGuid();
            var compressedBodies = new List<byte[]>();
            byte[] compressedContext = null;
            // Keyed by chunk index, so each chunk's recorded size matches the index passed to
            // MessageDataManager.Insert.
            var bodyOriginalSizes = new Dictionary<int, long>();

            if (bodies != null && bodies.Count > 0)
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    var body = bodies[i];
                    // Records the length of the bytes as received, which is before they are
                    // gzip-decompressed below.
                    bodyOriginalSizes.Add(i, body.LongLength);
                    // Incoming bodies must be gzip data: they are decompressed and then compressed
                    // again by the DTA compressor. Bad input throws here, before anything is
                    // saved.
                    compressedBodies.Add(_compressor.CompressMessage(GZipCompressor.Decompress(body)));
                }
            }
            
            if (context != null)
            {
                // Values are boxed as objects because the context compressor takes an object
                // dictionary; an empty context leaves compressedContext null, so no context row is
                // saved.
                var contextObj = context.ToDictionary(item => item.Key, item => (object)item.Value);
                if (contextObj != null && contextObj.Count > 0)
                    compressedContext = _compressor.CompressContext(contextObj);
            }

            if (string.IsNullOrEmpty(externalEvent.OriginalMessageTypeName))
                externalEvent.OriginalMessageTypeName = "Unknown";

            // These three lookups run before the transaction scope below opens, so they are not
            // inside it. The endpoint lookup needs the log agent found here.
            var logAgent = LogAddOrGetLogAgent(externalEvent, correlationId);
            var endPoint = LogAddOrGetEndPoint(externalEvent, logAgent, (Guid)correlationId);
            var messageType = LogAddOrGetMessageType(externalEvent, (Guid)correlationId);

            // One message guid links every body chunk and the context row to the event.
            var messageGuid = (Guid)SequentialGuid.NewSequentialGuid();

            var isBodyOrContext = false;
            // If any insert below throws, the scope is disposed without Complete and the inserts
            // made inside it are rolled back.
            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {

                //messageBody with chunks
                try
                {
                    for (int i = 0; i < compressedBodies.Count; i++)
                    {
                        var compressedBody = compressedBodies[i];
                        // The flag is set before the insert is tried; since any failure here
                        // throws, the event is only reached when the inserts succeeded.
                        isBodyOrContext = true;
                        MessageDataManager.Insert(messageGuid, i, externalEvent.LogDateTime, compressedBody, bodyOriginalSizes[i], externalEvent.AgentSourceId);
                    }
                }
                catch (Exception ex)
                {
                    throw new LogAPIException("Failed to save message body for the Event", ex);
                }

                //messageContext
                if (compressedContext != null)
                {
                    try
                    {
                        isBodyOrContext = true;
                        MessageContextManager.Save(messageGuid, externalEvent.LogDateTime, compressedContext, externalEvent.AgentSourceId);
                    }
                    catch (Exception ex)
                    {
                        throw new LogAPIException("Failed to save message context for the Event", ex);
                    }
                }

                // The event points at message data only if at least one body chunk or the context
                // was saved; otherwise MessageGuid keeps the value it came in with.
                if (isBodyOrContext)
                    externalEvent.MessageGuid = messageGuid;


                //externalEvent
                Guid? eventGuid;
                try
                {

                    // Ids from the cached lookups overwrite any ids the caller set on the event; a
                    // null result or a null id leaves the event's value unchanged.
                    if (messageType != null && messageType.MessageTypeId != null)
                    {
                        externalEvent.MessageTypeId = messageType.MessageTypeId.Value;
                    }

                    if (endPoint != null && endPoint.EndPointId != null)
                    {
                        externalEvent.EndpointId = endPoint.EndPointId.Value;
                    }

                    eventGuid = EventManager.Save(externalEvent);


                }
                catch (Exception ex)
                {
                    throw new LogAPIException("Failed to save Event", ex);
                }

                // Commits the body, context and event inserts together; it is reached only when
                // none of the steps above threw.
                transactionScope.Complete();
                return eventGuid;
            }


        }

        private LogAgent LogAddOrGetLogAgent(Event externalEvent, SequentialGuid correlationId)
        {
            try
            {
                // Has the same key format as LogAgentManager.CreateIfNotExistsByValueId, but this
                // entry lives in this class's own cache and expires after five minutes.
                var cachedKey = string.Format("LogAgentManager_ValueId_{0}", externalEvent.AgentSourceId);
                // Cached due to some external services are getting new log agent and others are not.
                return _cache.GetOrAdd(cachedKey, () => LogAgentManager.CreateIfNotExistsByValueIdInternal(externalEvent.AgentSourceId, (Guid)correlationId), DateTimeOffset.Now.AddMinutes(5));
            }
            catch (Exception ex)
            {
                throw new LogAPIException("Failed to prepare Log Agent for new Event", ex);

            }
        }

        private EndPoint LogAddOrGetEndPoint(Event externalEvent, LogAgent logAgent, Guid correlationId)
        {
            try
            {
                // A missing agent or agent id becomes the text "null", so those endpoints share
                // one cache key per name, uri, direction and type.
                var logAgentId = logAgent != null && logAgent.LogAgentId.HasValue ? logAgent.LogAgentId.Value.ToString() : "null";
                var cachedKey = string.Format("EndPointManager_CreateIfNotExists_{0}_{1}_{2}_{3}_{4}", externalEvent.EndpointName ?? "".ToLower(), externalEvent.EndpointUri ?? "".ToLower(), externalEvent.EndpointDirection, externalEvent.EndpointTypeId, logAgentId);

                return _cache.GetOrAdd(cachedKey, () => EndPointManager.CreateIfNotExistsInternal(externalEvent.EndpointName, externalEvent.EndpointUri, (Direction)externalEvent.EndpointDirection, new EndPointType { EndPointTypeId = externalEvent.EndpointTypeId }, logAgent, correlationId), DateTimeOffset.Now.AddMinutes(5));
            }
            catch (Exception ex)
            {
                throw new LogAPIException("Failed to prepare the Endpoint for the new Event", ex);
            }
        }

        private MessageType LogAddOrGetMessageType(Event externalEvent, Guid correlationId)
        {
            try
            {
                var cachedKey = string.Format("MessageTypeManager_CreateIfNotExists_{0}", externalEvent.OriginalMessageTypeName);

                // Message types are cached only by their name, which is never empty here because
                // Log fills in "Unknown" before this call.
                return _cache.GetOrAdd(cachedKey, () => MessageTypeManager.CreateIfNotExistsInternal(externalEvent.OriginalMessageTypeName, correlationId), DateTimeOffset.Now.AddMinutes(5));
            }
            catch (Exception ex)
            {
                throw new LogAPIException("Failed to prepare Log Agent or End Point for new Event", ex);
            }
        }

        public int CreateLogAgent(LogAgent logAgent)
        {
            var correlationId = SequentialGuid.NewSequentialGuid();
            // Saves through LogAgentManager with a new correlation id and returns the id, which
            // must be set on the saved agent.
            return LogAgentManager.Save(logAgent, (Guid)correlationId).LogAgentId.Value;
        }
    }
}
