using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using System;
using LazyCache;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Manager for endpoints that wraps the EndPoints data context and adds cached
    /// create-or-restore lookups through the inherited _cache.
    /// </summary>
    public class EndPointManager : BaseManager
    {
        private readonly EndPoints endPointContext;

        public EndPointManager(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
            endPointContext = new EndPoints(connectionString, currentUser);
        }

        /// <summary>
        /// Returns every endpoint, including deleted ones; the true flag passed to SelectAll
        /// includes deleted rows.
        /// </summary>
        public IList<EndPoint> GetAll()
        {
            return endPointContext.SelectAll(true).ToList();
        }

        /// <summary>
        /// Gets a list of Endpoint items
        /// </summary>
        /// <param name="numberOfItems">How many to take</param>
        /// <param name="page">number of page to fetch. Zero based.</param>
        /// <param name="filter">Search any matching text in endpoints</param>
        /// <param name="direction">optional value to return only endpoints with a specific direction</param>
        /// <param name="endPointType">optional value to return only endpoints with a specific endpoint type</param>
        /// <param name="logAgent">optional value to return only endpoints with a specific log agnemt system</param>
        /// <param name="orderBy">an option value to oredr by</param>
        /// <returns></returns>
        public IList<EndPoint> GetAll(int numberOfItems, int page, string filter = "", Direction? direction = null, EndPointType endPointType = null, LogAgent logAgent = null, string orderBy = "")
        {
            // Passing true includes deleted endpoints; GetAllActive passes false with the same
            // paging and filter arguments.
            return endPointContext.SelectAll(true, numberOfItems, page, filter, direction, endPointType, logAgent, orderBy).ToList();
        }

        /// <summary>
        /// Gets a collection of endpoints by the id
        /// </summary>
        /// <param name="serviceId">The unique Id for a service</param>
        /// <returns></returns>
        public IList<EndPoint> GetByServiceId(int serviceId)
        {
            return endPointContext.SelectByServiceId(serviceId, true).ToList();
        }

        /// <summary>
        /// Gets a collection of endpoints by the id
        /// </summary>
        /// <param name="integrationId">The unique Id for an integration</param>
        /// <returns>Returns a collection of endpoints</returns>
        public IList<EndPoint> GetByIntegrationId(int integrationId)
        {
            return endPointContext.SelectByIntegrationId(integrationId, true).ToList();
        }

        /// <summary>
        /// Provide a endpoint name, endpoint uri, endpoint direction, enpoint type and logagent and this will create if not exists, else will return the existing endpoint.
        /// </summary>
        /// <param name="endPointName"></param>
        /// <param name="endPointUri"></param>
        /// <param name="endPointDirection"></param>
        /// <param name="endPointType"></param>
        /// <param name="logAgent"></param>
        public EndPoint CreateIfNotExists(string endPointName, string endPointUri, Direction endPointDirection, EndPointType endPointType, LogAgent logAgent)
        {
            // The correlation id is created before the cache lookup, so a cache hit discards it
            // and only a miss passes it to the insert or restore.
            var correlationId = SequentialGuid.NewSequentialGuid();
            // The cache key combines name, URI, direction number, endpoint type id and log agent
            // id, with the text "null" when there is no agent id. Example: "A", "B", direction 1,
            // type 2, no agent gives "EndPointManager_CreateIfNotExists_A_B_1_2_null".
            var key = string.Format("EndPointManager_CreateIfNotExists_{0}_{1}_{2}_{3}_{4}", endPointName ?? "".ToLower(), endPointUri ?? "".ToLower(), (int)endPointDirection, endPointType.EndPointTypeId, (logAgent != null && logAgent.LogAgentId.HasValue) ? logAgent.LogAgentId.Value.ToString() : "null");
            // Caching for five minutes means repeat calls with the same arguments skip the
            // database. An endpoint changed or deleted within that window is still returned from
            // the cache. A null name or URI is stored as an empty string.
            return _cache.GetOrAdd(key, () => CreateIfNotExistsInternal(endPointName ?? "", endPointUri ?? "", endPointDirection, endPointType, logAgent, correlationId), DateTimeOffset.Now.AddMinutes(5));
        }

        /// <summary>
        /// The lookup has three outcomes: return the existing endpoint, insert a new one, or
        /// undelete a soft-deleted match. All writes are tagged with the caller's correlation id.
        /// </summary>
        internal EndPoint CreateIfNotExistsInternal(string endPointName, string endPointUri, Direction endPointDirection, EndPointType endPointType, LogAgent logAgent, Guid correlationId)
        {
            // A missing agent, or an agent without an id, is matched as a null log agent id.
            var logAgentId = logAgent != null ? logAgent.LogAgentId : null;
            // The match uses all five values, so an endpoint that differs in any one of them
            // counts as a different endpoint and gets inserted.
            var endpoint = endPointContext.SelectByNameUriDirectionTypeAgent(endPointName, endPointUri, endPointDirection, endPointType.EndPointTypeId, logAgentId);
            if (endpoint == null)
            {
                endpoint = endPointContext.Insert(new EndPoint()
                {
                    Name = endPointName,
                    URI = endPointUri,
                    DirectionId = endPointDirection,
                    EndPointType = endPointType,
                    LogAgent = logAgent,
                }, correlationId);
                // The log agent is set again on the object returned by Insert, so the caller gets
                // the agent it passed in.
                endpoint.LogAgent = logAgent;
            }
            else if (endpoint.IsDeleted)
            {
                // A soft-deleted match is reused instead of inserted again. Its log agent and
                // deleted flag are set on the object before it is restored.
                endpoint.LogAgent = logAgent;
                endpoint.IsDeleted = false;
                endPointContext.Restore(endpoint, correlationId);
            }

            return endpoint;
        }

        public int CountAll(string filter = "", Direction? direction = null, EndPointType endPointType = null,LogAgent logAgent = null)
        {
            // The true flag counts deleted endpoints too. It matches GetAll so that page counts
            // line up.
            return endPointContext.CountAll(true, filter, direction: direction, endPointType: endPointType, logAgent : logAgent);
        }

        public int CountAllActive(string filter = "", Direction? direction = null, EndPointType endPointType = null, LogAgent logAgent = null)
        {
            // The false flag counts only endpoints that are not deleted, matching GetAllActive.
            return endPointContext.CountAll(false, filter, direction: direction, endPointType: endPointType, logAgent : logAgent);
        }

        public IList<EndPoint> GetAllActive()
        {
            return endPointContext.SelectAll(false).ToList();
        }

        public IList<EndPoint> GetAllActive(int numberOfItems, int page, string filter = "", Direction? direction = null, EndPointType endPointType = null, LogAgent logAgent = null, string orderBy = "")
        {
            return endPointContext.SelectAll(false, numberOfItems, page, filter, direction, endPointType, logAgent, orderBy).ToList();
        }

        public IList<EndPoint> GetAllByMessageViewId(int messageViewId)
        {
            return endPointContext.SelectByMessageViewId(messageViewId, true).ToList();
        }

        public IList<EndPoint> GetAllActiveByMessageViewId(int messageViewId)
        {
            return endPointContext.SelectByMessageViewId(messageViewId, false).ToList();
        }

        public IList<EndPoint> GetAllByServiceId(int serviceId)
        {
            return endPointContext.SelectByServiceId(serviceId, true).ToList();
        }

        public IList<EndPoint> GetAllActiveByServiceId(int serviceId)
        {
            return endPointContext.SelectByServiceId(serviceId, false).ToList();
        }

        [Obsolete("Use GetById")]
        public EndPoint GetByKey(int endPointId)
        {
            return GetById(endPointId);
        }

        public EndPoint GetById(int endPointId)
        {
            return endPointContext.SelectById(endPointId);
        }

        public EndPoint GetByNameUriDirectionTypeAgent(string name, string uri, Direction directionId, int endPointTypeId, int? logAgentId)
        {
            return endPointContext.SelectByNameUriDirectionTypeAgent(name, uri, directionId, endPointTypeId, logAgentId);
        }

        public EndPoint Save(EndPoint endPoint, Guid correlationId)
        {
            // An endpoint with an id is updated and one without an id is inserted. In both cases
            // newly supplied custom values file data is compressed before it is written.
            if (endPoint.EndPointId.HasValue)
            {
                return endPointContext.Update(endPoint.CompressNewCustomValuesFileBase64(), correlationId);
            }
            else
            {
                return endPointContext.Insert(endPoint.CompressNewCustomValuesFileBase64(), correlationId);
            }
        }

        public void Delete(EndPoint endPoint, Guid correlationId)
        {
            endPointContext.Delete(endPoint, correlationId);
        }

        public void Restore(EndPoint endPoint, Guid correlationId)
        {
            endPointContext.Restore(endPoint, correlationId);
        }

        /// <summary>
        /// Disable tracking either for all down-level endpoints or those that received messages through services which received messages containing the expected identity options.
        /// </summary>
        /// <param name="autoEnableTracking">If true then allow endpoints with a tracking option set of 'Manual' to be changed to 'Automatic'</param>
        public void SyncEndPointsWithBizTalk(bool autoEnableTracking, int logAgentId)
        {
            // The log agent id is passed through unchanged to the data context, which does the
            // sync.
            endPointContext.SyncEndPointsWithBizTalk(autoEnableTracking, logAgentId);
        }
    }
}
