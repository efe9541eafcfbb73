/*
 * Reads and writes endpoint records through SQL Server stored procedures, using Dapper to pass
 * parameters and map the results. Each public method builds a DynamicParameters set and hands it
 * to Query, QueryWithDefaultMessageType, Count or Execute. The two private mappers fold joined
 * rows into EndPoint objects carrying their type and log agent, and the second one also attaches
 * the default message type. Insert and Update run the endpoint procedure and the custom field and
 * custom metadata writes inside one ambient TransactionScope, then read the saved endpoint again
 * through SelectById after the scope has closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Data.SqlClient;
using Dapper;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Base;
using VALRITO.Libraries.Common.Generic;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class EndPoints : DataAccess
    {
        /// <summary>
        /// The connection string and current user are handed to the DataAccess base; later code
        /// reads them as connectionString and currentUser.
        /// </summary>
        public EndPoints(string connectionString, string currentUser)
            : base(connectionString, currentUser)
        {
        }

        #region Select
        /// <summary>
        /// Unpaged list with no filters; the only parameter sent is includeDeleted.
        /// </summary>
        public List<EndPoint> SelectAll(bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            return QueryWithDefaultMessageType(p, "cnfg_EndPoints_SelectAll");
        }

        /// <summary>
        /// Optional filters are added only when they are set, so the procedure falls back to its
        /// own defaults for any parameter that is left out. filter is tested with IsNullOrEmpty but
        /// orderBy with IsNullOrWhiteSpace, so a filter made only of spaces is still sent while an
        /// orderBy made only of spaces is not.
        /// </summary>
        public List<EndPoint> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "",
            Direction? direction = null, EndPointType endPointType = null, LogAgent logAgent = null,
            string orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (direction != null)
            {
                // The nullable enum is passed as it is, and Dapper sends its underlying integer
                // value.
                p.Add("@direction", direction);
            }
            if (endPointType != null)
            {
                p.Add("@endPointTypeId", endPointType.EndPointTypeId);
            }
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }
            if (logAgent != null)
            {
                p.Add("@logAgentId", logAgent.LogAgentId);
            }

            return QueryWithDefaultMessageType(p, "cnfg_EndPoints_SelectAll");
        }

        /// <summary>
        /// Takes the same filter set as the paged SelectAll but has no paging or ordering, so its
        /// result can be paired with that overload to work out page counts.
        /// </summary>
        public int CountAll(bool includeDeleted, string filter = "", Direction? direction = null,
            EndPointType endPointType = null, LogAgent logAgent = null)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!string.IsNullOrEmpty(filter))
            {
                p.Add("@filter", filter);
            }
            if (direction != null)
            {
                p.Add("@direction", direction);
            }
            if (endPointType != null)
            {
                p.Add("@endPointTypeId", endPointType.EndPointTypeId);
            }
            if (logAgent != null)
            {
                p.Add("@logAgentId", logAgent.LogAgentId);
            }

            return Count(p, "cnfg_EndPoints_CountAll");
        }

        /// <summary>
        /// Uses Query rather than QueryWithDefaultMessageType, so DefaultMessageType is not filled
        /// on the endpoints returned here or by the next two methods.
        /// </summary>
        public List<EndPoint> SelectByMessageViewId(int messageViewId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_EndPoints_SelectByMessageViewId");
        }

        public List<EndPoint> SelectByServiceId(int serviceId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@serviceId", serviceId);
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_EndPoints_SelectByServiceId");
        }

        public List<EndPoint> SelectByIntegrationId(int integrationId, bool includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@integrationId", integrationId);
            p.Add("@includeDeleted", includeDeleted);

            return Query(p, "cnfg_EndPoints_SelectByIntegrationId");
        }

        #endregion

        #region Insert / Update

        [Obsolete]
        public EndPoint Insert(EndPoint endpoint)
        {
            // Each call to this overload makes a new sequential correlation id.
            var correlationId = SequentialGuid.NewSequentialGuid();
            return Insert(endpoint, correlationId);
        }

        public EndPoint Insert(EndPoint endpoint, Guid correlationId)
        {
            var customFields = new CustomFields(connectionString, currentUser);
            var customMetaDatas = new CustomMetaDatas(connectionString, currentUser);

            DynamicParameters p = CreateDefaultInsertUpdateParameters(endpoint, correlationId);

            EndPoint returnEndpoint;

            // Required joins a caller's ambient transaction or starts a new one. If an exception
            // stops the code before Complete, disposing the scope rolls back the endpoint insert
            // and the custom writes together.
            using (TransactionScope groupedTransaction = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws if the insert procedure returns no rows or more than one.
                returnEndpoint = Query(p, "cnfg_EndPoints_Insert").Single();

                // The new id is written onto the caller's object so the custom field and metadata
                // helpers can link their rows to it; the object passed in is changed by this call.
                endpoint.EndPointId = returnEndpoint.EndPointId;

                // Custom Fields handling
                customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(endpoint, null, correlationId);

                // CustomMetaData handling
                customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(endpoint, null, correlationId);

                groupedTransaction.Complete();
            }

            // Reading the endpoint again after the scope returns the stored state, including its
            // default message type. Value throws if the procedure returned no id.
            return SelectById(returnEndpoint.EndPointId.Value);
        }

        [Obsolete]
        public EndPoint Update(EndPoint endpoint)
        {
            var correlationId = SequentialGuid.NewSequentialGuid();
            return Update(endpoint, correlationId);
        }

        /// <summary>
        /// Snapshots the existing custom fields and metadata, deletes through the helpers, runs the
        /// update, then inserts or updates against the same snapshot. The lists are read before any
        /// delete so the helpers compare against the state before the update. EndPointId must be
        /// set, or Value throws before anything is written.
        /// </summary>
        public EndPoint Update(EndPoint endpoint, Guid correlationId)
        {
            var customFields = new CustomFields(connectionString, currentUser);
            var customMetaDatas = new CustomMetaDatas(connectionString, currentUser);

            DynamicParameters p = CreateDefaultInsertUpdateParameters(endpoint, correlationId);
            p.Add("@endPointId", endpoint.EndPointId);
            p.Add("@isActive", endpoint.IsActive);
            p.Add("@isDeleted", endpoint.IsDeleted);

            using (TransactionScope groupedTransaction = new TransactionScope(TransactionScopeOption.Required))
            {
                // Custom Fields handling
                List<CustomField> customFieldsForEndPoint = customFields.SelectByEndPointId(endpoint.EndPointId.Value);

                // CustomMetaData handling
                List<CustomMetaData> customMetaDatasForEndPoint = customMetaDatas.SelectByEndPointId(endpoint.EndPointId.Value);

                // Wipe out existing CM where needed
                customFields.WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(endpoint, customFieldsForEndPoint, correlationId);
                customMetaDatas.WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(endpoint, customMetaDatasForEndPoint, correlationId);

                // The returned row is not used; Single only makes sure the procedure returned
                // exactly one row.
                Query(p, "cnfg_EndPoints_Update").Single();

                // Custom Fields handling
                customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(endpoint, customFieldsForEndPoint, correlationId);

                // CustomMetaData handling
                customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(endpoint, customMetaDatasForEndPoint, correlationId);

                groupedTransaction.Complete();
            }


            return SelectById(endpoint.EndPointId.Value);
        }

        /// <summary>
        /// Builds the parameters shared by Insert and Update. EndPointType must not be null, or
        /// reading its id throws. A missing log agent or default message type is sent as an
        /// explicit null, while a blank DynamicURI is left out entirely.
        /// </summary>
        private DynamicParameters CreateDefaultInsertUpdateParameters(EndPoint endPoint, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();

            if (endPoint.LogAgent != null)
            {
                p.Add("@logAgentId", endPoint.LogAgent.LogAgentId);
            }
            else
            {
                p.Add("@logAgentId", null);
            }
            p.Add("@name", endPoint.Name);
            p.Add("@uri", endPoint.URI);
            if (!string.IsNullOrWhiteSpace(endPoint.DynamicURI))
            {
                p.Add("@dynamicURI", endPoint.DynamicURI);
            }
            p.Add("@endPointTypeId", endPoint.EndPointType.EndPointTypeId);
            // The enum is cast to int explicitly here, whereas the select methods pass Direction
            // as it is.
            p.Add("@direction", (int)endPoint.DirectionId);
            p.Add("@description", endPoint.Description);
            p.Add("@webSite", endPoint.WebSite);
            p.Add("@logText", endPoint.LogText);
            if (endPoint.DefaultMessageType !=  null)
            {
                p.Add("@defaultMessageTypeId", endPoint.DefaultMessageType.MessageTypeId);
            }
            else
            {
                p.Add("@defaultMessageTypeId", null);
            }
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }

        #endregion

        #region Selections

        /// <summary>
        /// The error flag on Obsolete makes every call to this method a compile error. A null id
        /// would also make Value throw.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public EndPoint SelectByKey(int? endPointId)
        {
            return SelectById(endPointId.Value);
        }

        public EndPoint SelectById(int endPointId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@endPointId", endPointId);

            // SingleOrDefault gives null when no endpoint matches. Rows for the same endpoint are
            // already folded into one entry by the mapper.
            return QueryWithDefaultMessageType(p, "cnfg_EndPoints_SelectByKey").SingleOrDefault();
        }

        /// <summary>
        /// Gets an endpoint if it exists based on all of the previously configured information.
        /// </summary>
        public EndPoint SelectByNameUriDirectionTypeAgent(string name, string uri, Direction directionId, int endPointTypeId, int? logAgentId)
        {
            // This procedure takes the direction as @directionId, not @direction. A missing log
            // agent is sent as an explicit null, and the method returns null when nothing matches.
            DynamicParameters p = new DynamicParameters();

            p.Add("@name", name);
            p.Add("@uri", uri);
            p.Add("@directionId", directionId);
            p.Add("@endPointTypeId", endPointTypeId);

            if (logAgentId.HasValue)
            {
                p.Add("@logAgentId", logAgentId.Value);
            }
            else
            {
                p.Add("@logAgentId", null);
            }

            return QueryWithDefaultMessageType(p, "cnfg_EndPoints_SelectByNameUriDirectionTypeAgent").SingleOrDefault();
        }
        
        #endregion

        #region Delete / Restore

        /// <summary>
        /// Sends only the id, user and correlation id, with no TransactionScope and no custom field
        /// or metadata handling.
        /// </summary>
        public void Delete(EndPoint endPoint, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@endPointId", endPoint.EndPointId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_EndPoints_Delete");
        }

        public void Restore(EndPoint endPoint, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@endPointId", endPoint.EndPointId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_EndPoints_Restore");
        }

        #endregion

        #region BizTalk Integration functions

        /// <summary>
        /// Passes the auto-tracking flag and the log agent id to the sync procedure and returns
        /// nothing.
        /// </summary>
        public void SyncEndPointsWithBizTalk(bool autoEnableTracking, int logAgentId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@autoEnableTracking", autoEnableTracking);
            p.Add("@logAgentId", logAgentId);

            Execute(p, "cnfg_EndPoints_SyncWithBizTalk");
        }

        #endregion

        /// <summary>
        /// Dapper's multi-mapping splits each row into EndPoint, EndPointType and LogAgent at the
        /// columns EndPointTypeId and LogAgentId. The callback fills the endPoints list through the
        /// closure, and the sequence Dapper returns is discarded.
        /// </summary>
        private List<EndPoint> Query(DynamicParameters p, string procedureName)
        {
            EndPoint currentEndPoint = null;

            List<EndPoint> endPoints = new List<EndPoint>();

            using (SqlConnection cn = GetSqlConnection())
            {
                cn.Query<EndPoint, EndPointType, LogAgent, EndPoint>(procedureName,
                    (ep, ept, las) =>
                    {
                        // Rows are merged only when they are next to each other. Endpoint ids 5,
                        // 5, 7 give two entries, but 5, 7, 5 give three, so this depends on the
                        // procedure returning each endpoint's rows together.
                        if (currentEndPoint == null || currentEndPoint.EndPointId != ep.EndPointId)
                        {
                            endPoints.Add(ep);
                            currentEndPoint = ep;
                        }

                        // A non-null type or agent on a later row overwrites the one set from an
                        // earlier row of the same endpoint.
                        if (ept != null)
                        {
                            currentEndPoint.EndPointType = ept;
                        }

                        if (las != null)
                        {
                            currentEndPoint.LogAgent = las;
                        }

                        return currentEndPoint;
                    }, p, null, true, "EndPointTypeId,LogAgentId", null, CommandType.StoredProcedure);
            }

            return endPoints;
        }

        /// <summary>
        /// Works like Query, with a fourth split at MessageTypeId that fills DefaultMessageType; a
        /// null message type leaves that property unchanged.
        /// </summary>
        private List<EndPoint> QueryWithDefaultMessageType(DynamicParameters p, string procedureName)
        {
            EndPoint currentEndPoint = null;
            List<EndPoint> endPoints = new List<EndPoint>();

            using (SqlConnection cn = GetSqlConnection())
            {
                cn.Query<EndPoint, EndPointType, LogAgent, MessageType, EndPoint>(procedureName,
                    (ep, ept, las, dmt) =>
                    {
                        // The same adjacency rule as in Query applies, so rows must come grouped
                        // by endpoint id.
                        if (currentEndPoint == null || currentEndPoint.EndPointId != ep.EndPointId)
                        {
                            endPoints.Add(ep);
                            currentEndPoint = ep;
                        }

                        if (ept != null)
                        {
                            currentEndPoint.EndPointType = ept;
                        }

                        if (las != null)
                        {
                            currentEndPoint.LogAgent = las;
                        }

                        if (dmt != null)
                        {
                            currentEndPoint.DefaultMessageType = dmt;
                        }

                        return currentEndPoint;
                    }, p, null, true, "EndPointTypeId,LogAgentId,MessageTypeId", null, CommandType.StoredProcedure);
            }

            return endPoints;
        }
    }
}
