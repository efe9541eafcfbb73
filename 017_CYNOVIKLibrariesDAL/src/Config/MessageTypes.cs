/*
 * Reads and writes message type records by filling Dapper DynamicParameters and running named
 * stored procedures, each on its own connection from the base class's GetSqlConnection. The
 * private Query and QueryId helpers run most of the procedures, while CountAll, Delete and Restore
 * use the base Count and Execute. Insert and Update wrap the message type procedure and the custom
 * field and custom metadata writes in one ambient TransactionScope, so they all commit or roll
 * back together. The base currentUser is sent as @domainUser with each write, along with the
 * caller's correlation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL;
using System.Data.SqlClient;
using System.Transactions;
using Dapper;
using VALRITO.Libraries.Common.Generic;
using System.Data;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config.Interfaces;

namespace CYNOVIK.Libraries.DAL.Config
{
    public class MessageTypes : DataAccess
    {

        /// <summary>
        /// Both values go to the base class. Every helper repository created below is built from
        /// the same pair.
        /// </summary>
        public MessageTypes(String connectionString, String currentUser) : base(connectionString, currentUser) { }


        /// <summary>
        /// Creates a new MessageType if needed, else it returns the existing MessageType. Then it returns the descision in int form.
        /// </summary>
        /// <returns></returns>
        public int CreateIfNotExists(String name, Int32 daysToKeepMessageEventsDefault, Int32 daysToKeepMessageDataDefault, Int32 daysToKeepMessageContextDefault, Guid correlationId)
        {

            DynamicParameters p = new DynamicParameters();
            p.Add("@name", name);
            p.Add("@daysToKeepMessageEventsDefault", daysToKeepMessageEventsDefault);
            p.Add("@daysToKeepMessageDataDefault", daysToKeepMessageDataDefault);
            p.Add("@daysToKeepMessageContextDefault", daysToKeepMessageContextDefault);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            // Only the first row's first column is returned. An empty result set makes First throw
            // InvalidOperationException.
            return QueryId(p, "cnfg_MessageTypes_CreateIfNotExists").First();


        }

        /// <summary>
        /// This overload runs the same procedure as the paged overload but sends no paging
        /// parameters, so the procedure's own defaults apply to them.
        /// </summary>
        public List<MessageType> SelectAll(Boolean includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            List<MessageType> messageTypes = Query(p, "cnfg_MessageTypes_SelectAll");
            return messageTypes.ToList();
        }

        public List<MessageType> SelectAll(Boolean includeDeleted, Int32 numberOfItems, Int32 page, String filter = "", String orderBy = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);

            // The two optional values are checked differently. A filter of " " is still sent
            // because only empty strings are skipped, but an orderBy of " " is dropped as
            // whitespace.
            if (!String.IsNullOrEmpty(filter))
                p.Add("@filter", filter);

            if (!String.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);


            List<MessageType> messageTypes = Query(p, "cnfg_MessageTypes_SelectAll");
            return messageTypes.ToList();
        }

        /// <summary>
        /// Returns the count of how many MessageTypes exist given the parameters passed in.
        /// </summary>
        /// <param name="includeDeleted"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public Int32 CountAll(Boolean includeDeleted, String filter = "")
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            if (!String.IsNullOrEmpty(filter))
                p.Add("@filter", filter);


            // The filter follows the same rule as the paged SelectAll: it is sent only when it is
            // non-empty.
            return Count(p, "cnfg_MessageTypes_CountAll");
        }

        public List<MessageType> SelectByMessageViewId(Int32 messageViewId, Boolean includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageViewId", messageViewId);
            p.Add("@includeDeleted", includeDeleted);


            List<MessageType> messageTypes = Query(p, "cnfg_MessageTypes_SelectByMessageViewId");
            return messageTypes.ToList();
        }

        public List<MessageType> SelectByServiceId(Int32 serviceId, Boolean includeDeleted)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@serviceId", serviceId);
            p.Add("@includeDeleted", includeDeleted);


            List<MessageType> messageTypes = Query(p, "cnfg_MessageTypes_SelectByServiceId");
            return messageTypes.ToList();
        }


        /// <summary>
        /// Obsolete with error set to true makes any compiled call to this method a build error. At
        /// run time it only delegates to SelectById.
        /// </summary>
        [Obsolete("Use SelectById", true)]
        public MessageType SelectByKey(Int32 messageTypeId)
        {
            return SelectById(messageTypeId);
        }

        public MessageType SelectById(Int32 messageTypeId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageTypeId", messageTypeId);

            // SelectById runs the procedure named SelectByKey. It returns null when no row
            // matches.
            return Query(p, "cnfg_MessageTypes_SelectByKey").FirstOrDefault();
        }

        public MessageType SelectByName(String name)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageTypeName", name);

            // It returns null when no message type has this name.
            return Query(p, "cnfg_MessageTypes_SelectByName").FirstOrDefault();
        }


        /// <summary>
        /// Only MessageTypeId is read from the object, so a null messageType throws before the
        /// procedure runs.
        /// </summary>
        public void Delete(MessageType messageType, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageTypeId", messageType.MessageTypeId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_MessageTypes_Delete");
        }

        /// <summary>
        /// This matches Delete except for the procedure name.
        /// </summary>
        public void Restore(MessageType messageType, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@messageTypeId", messageType.MessageTypeId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            Execute(p, "cnfg_MessageTypes_Restore");
        }

        [Obsolete]
        public MessageType Insert(MessageType messageType)
        {
            // When the caller supplies no correlation id, a new sequential GUID is created for
            // this insert.
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            return Insert(messageType, correlationId);
        }

        public MessageType Insert(MessageType messageType, Guid correlationId)
        {
            // Both helpers are built here, but their connections are opened inside the scope
            // below, so they enlist in the same ambient transaction.
            CustomFields customFields = new CustomFields(connectionString, currentUser);
            CustomMetaDatas customMetaDatas = new CustomMetaDatas(connectionString, currentUser);


            DynamicParameters p = CreateDefaultInsertUpdateParameters(messageType, correlationId);

            MessageType newMessageType;
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws unless exactly one row comes back. The exception leaves the scope
                // without Complete, so the whole transaction rolls back.
                newMessageType = Query(p, "cnfg_MessageTypes_Insert").Single();
                messageType.MessageTypeId = newMessageType.MessageTypeId; //set the id so custom field functions work.
                // Null is passed as the list of existing items because a new message type has no
                // custom fields or metadata yet.
                customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(messageType, null, correlationId);
                customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(messageType, null, correlationId);

                scope.Complete();
            }

            // The record is read again after the commit, outside the scope. MessageTypeId.Value
            // throws if the insert returned no id.
            return SelectById(newMessageType.MessageTypeId.Value);
        }

        [Obsolete]
        public MessageType Update(MessageType messageType)
        {
            Guid correlationId = SequentialGuid.NewSequentialGuid();
            return Update(messageType, correlationId);
        }

        public MessageType Update(MessageType messageType, Guid correlationId)
        {
            CustomFields customFields = new CustomFields(connectionString, currentUser);
            CustomMetaDatas customMetaDatas = new CustomMetaDatas(connectionString, currentUser);
            LogPoints logPoints = new LogPoints(connectionString, currentUser);

            //do the message type update
            DynamicParameters p = CreateDefaultInsertUpdateParameters(messageType, correlationId);
            // Update also sends the id and the active and deleted flags, which Insert's parameter
            // set lacks.
            p.Add("@messageTypeId", messageType.MessageTypeId);

            p.Add("@isActive", messageType.IsActive);
            p.Add("@isDeleted", messageType.IsDeleted);


            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // The current custom fields and metadata are loaded before anything changes. The
                // same lists then feed both the delete step and the insert-or-update step.
                List<CustomField> customFieldsOld = customFields.SelectByMessageTypeId(messageType.MessageTypeId.Value);
                List<CustomMetaData> customMetaDatasOld = customMetaDatas.SelectByMessageTypeId(messageType.MessageTypeId.Value);

                customFields.WithoutTransaction_DeleteCustomFieldsForIRepositoryItem(messageType, customFieldsOld, correlationId);
                customMetaDatas.WithoutTransaction_DeleteCustomMetaDatasForIRepositoryItem(messageType, customMetaDatasOld, correlationId);

                // The returned row is discarded, but Single still checks that exactly one row came
                // back and rolls back the scope otherwise.
                Query(p, "cnfg_MessageTypes_Update").Single();

                customFields.WithoutTransaction_InsertOrUpdateCustomFieldsForIRepositoryItem(messageType, customFieldsOld, correlationId);
                customMetaDatas.WithoutTransaction_InsertOrUpdateCustomMetaDatasForIRepositoryItem(messageType, customMetaDatasOld, correlationId);



                scope.Complete();
            }


            //return the updated record
            return messageType;

        }

        /// <summary>
        /// Builds the parameters that Insert and Update share. Update adds its extra ones
        /// afterwards.
        /// </summary>
        private DynamicParameters CreateDefaultInsertUpdateParameters(MessageType messageType, Guid correlationId)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@name", messageType.Name);
            p.Add("@description", messageType.Description);
            p.Add("@webSite", messageType.WebSite);

            // Both branches add the parameter, so the procedure always gets it. A missing value is
            // sent as null.
            if (messageType.DaysToKeepEvents.HasValue)
                p.Add("@daysToKeepEvents", messageType.DaysToKeepEvents);
            else
                p.Add("@daysToKeepEvents", null);

            // DaysToKeepBodies is sent under the name @daysToKeepMessages.
            if (messageType.DaysToKeepBodies.HasValue)
                p.Add("@daysToKeepMessages", messageType.DaysToKeepBodies);
            else
                p.Add("@daysToKeepMessages", null);

            if (messageType.DaysToKeepContext.HasValue)
                p.Add("@daysToKeepContext", messageType.DaysToKeepContext);
            else
                p.Add("@daysToKeepContext", null);


            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            return p;
        }


        private List<MessageType> Query(DynamicParameters p, String procedureName)
        {
            // The list is fully built before the connection is disposed, so the caller never reads
            // from a closed connection.
            using (SqlConnection connection = GetSqlConnection())
            {
                // The arguments are: no explicit transaction, buffered results, the default
                // timeout, and a stored procedure command type.
                return connection.Query<MessageType>(procedureName, p, null, true, null, CommandType.StoredProcedure).ToList();
            }
        }

        private List<Int32> QueryId(DynamicParameters p, String procedureName)
        {
            using (SqlConnection connection = GetSqlConnection())
            {
                // Same as Query, but each row's first column is mapped to an Int32.
                return connection.Query<Int32>(procedureName, p, null, true, null, CommandType.StoredProcedure).ToList();
            }
        }

    }


}
