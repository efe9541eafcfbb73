using Dapper;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;
using System.Transactions;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Collection of AutoHealings in the cnfg.AutoHealings database table
    /// </summary>
    public class AutoHealings : DataAccess
    {
        #region - Constructors -

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="connectionString">Connection string to connect to database</param>
        /// <param name="currentUser">User associated with database table record actions</param>
        public AutoHealings(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        #endregion

        #region - Selects -

        /// <summary>
        /// Get AutoHealing from the database
        /// </summary>
        /// <param name="autoHealingId">the AutoHealing to retrieve</param>
        /// <returns>AutoHealing with the specified id</returns>
        [Obsolete("Use SelectById", true)]
        public AutoHealing SelectByKey(int autoHealingId)
        {
            // Marked obsolete as an error, so any call site fails to compile; it only forwards to
            // SelectById.
            return SelectById(autoHealingId);
        }
        /// <summary>
        /// Get the AutoHealing by the Id
        /// </summary>
        /// <param name="autoHealingId">the AutoHealing to retrieve</param>
        /// <returns>the AutoHealing with the specified id</returns>
        public virtual AutoHealing SelectById(int autoHealingId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@autoHealingId", autoHealingId);

            // Returns null when no AutoHealing has this id.
            return Query(parameters, "cnfg_AutoHealings_SelectByKey").FirstOrDefault();
        }

        /// <summary>
        /// Get AutoHealings of a resource from the database
        /// </summary>
        /// <param name="resourceId">Id of the resource whose AutoHealings to retrieve</param>
        /// <returns>Collection of AutoHealings of the specified resource</returns>
        public virtual List<AutoHealing> SelectByResourceId(int resourceId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@resourceId", resourceId);

            // Returns an empty list, not null, when the resource has no AutoHealings.
            return Query(parameters, "cnfg_AutoHealings_SelectByResourceId");
        }

        #endregion
        #region - Cruds -

        /// <summary>
        /// Add the AutoHealing to the database
        /// </summary>
        /// <param name="autoHealing">AutoHealing being added</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        /// <returns>AutoHealing with the newly populated key id</returns>
        public virtual AutoHealing Insert(AutoHealing autoHealing, Guid correlationId)
        {
            // Parameters are built before the scope opens; only the database call needs to run
            // inside the transaction.
            DynamicParameters parameters = CreateDefaultParameters(autoHealing, correlationId);

            AutoHealing newId;
            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws unless exactly one row comes back, the new record with its key.
                newId = Query(parameters, "cnfg_AutoHealings_Insert").Single();
                transactionScope.Complete();
            }
            return newId;
        }
        /// <summary>
        /// For callers that already hold a transaction scope; opens no transaction of its own.
        /// </summary>
        internal AutoHealing WithoutTransaction_Insert(AutoHealing autoHealing, Guid correlationId)
        {
            DynamicParameters parameters = CreateDefaultParameters(autoHealing, correlationId);

            return Query(parameters, "cnfg_AutoHealings_Insert").Single();
        }

        /// <summary>
        /// Delete a AutoHealing from the database
        /// </summary>
        /// <param name="autoHealing">AutoHealing being deleted</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        public void Delete(AutoHealing autoHealing, Guid correlationId)
        {
            // Only the id, user and correlation id reach the delete procedure; the other fields
            // are not sent.
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@autoHealingId", autoHealing.AutoHealingId);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                Execute(parameters, "cnfg_AutoHealings_Delete");
                transactionScope.Complete();
            }
        }
        /// <summary>
        /// Same delete as Delete but without a scope, for use inside a caller's transaction.
        /// </summary>
        internal void WithoutTransaction_Delete(AutoHealing autoHealing, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@autoHealingId", autoHealing.AutoHealingId);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            Execute(parameters, "cnfg_AutoHealings_Delete");
        }

        /// <summary>
        /// Update a AutoHealing in the database
        /// </summary>
        /// <param name="autoHealing">AutoHealing being updated</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        public AutoHealing Update(AutoHealing autoHealing, Guid correlationId)
        {
            DynamicParameters parameters = CreateDefaultParameters(autoHealing, correlationId);
            parameters.Add("@autoHealingId", autoHealing.AutoHealingId);

            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                // The row returned by the procedure is only used to make Single throw on no
                // result; the returned object comes from a fresh read.
                Query(parameters, "cnfg_AutoHealings_Update").Single();
                transactionScope.Complete();
            }
            // AutoHealingId must have a value; a null id throws InvalidOperationException here,
            // after the update has already committed.
            return this.SelectById(autoHealing.AutoHealingId.Value);
        }
        /// <summary>
        /// Update a AutoHealing in the database
        /// </summary>
        /// <param name="autoHealing">AutoHealing being updated</param>
        /// <param name="correlationId">Correlation Id used to detail which Log items are related</param>
        public AutoHealing Attempt(AutoHealing autoHealing, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@autoHealingId", autoHealing.AutoHealingId);
            parameters.Add("@resourceId", autoHealing.ResourceId);
            parameters.Add("@usedAttempts", autoHealing.UsedAttempts);
            // A missing LastAttempt is sent as a fixed UTC date so the procedure always receives a
            // value rather than a null.
            if (!autoHealing.LastAttempt.HasValue)
                parameters.Add("@lastAttempt", new DateTime(1990, 1 ,1 ,0 ,0 ,0, DateTimeKind.Utc));
            else
                parameters.Add("@lastAttempt", autoHealing.LastAttempt.Value);
            parameters.Add("@state", autoHealing.State);
            parameters.Add("@resultMessage", autoHealing.ResultMessage);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);

            using (TransactionScope transactionScope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws if the procedure returns no row, so an attempt for an unknown id
                // fails instead of being ignored.
                Query(parameters, "cnfg_AutoHealings_Attempt").Single();
                transactionScope.Complete();
            }
            // Reads back the stored record so the caller gets database state; throws if
            // AutoHealingId is null.
            return this.SelectById(autoHealing.AutoHealingId.Value);
        }
        /// <summary>
        /// Runs without its own scope; the read back happens inside the caller's transaction and so
        /// sees the uncommitted update.
        /// </summary>
        internal AutoHealing WithoutTransaction_Update(AutoHealing autoHealing, Guid correlationId)
        {
            DynamicParameters parameters = CreateDefaultParameters(autoHealing, correlationId);
            parameters.Add("@autoHealingId", autoHealing.AutoHealingId);

            Query(parameters, "cnfg_AutoHealings_Update").Single();
            return this.SelectById(autoHealing.AutoHealingId.Value);
        }
            
        #endregion


        #region - Private Methods -
        private List<AutoHealing> Query(DynamicParameters p, string procedureName)
        {
            IEnumerable<AutoHealing> retVal;

            using (SqlConnection connection = GetSqlConnection())
            {
                retVal = connection.Query<AutoHealing>(procedureName, p, commandType: CommandType.StoredProcedure);
            }
            return retVal.ToList<AutoHealing>();
        }
        /// <summary>
        /// Shared by insert and update so both send the same rule fields plus the acting user and
        /// correlation id for the audit log.
        /// </summary>
        private DynamicParameters CreateDefaultParameters(AutoHealing autoHealing, Guid correlationId)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@resourceId", autoHealing.ResourceId);
            parameters.Add("@statusCode", autoHealing.StatusCode);
            parameters.Add("@action", autoHealing.Action);
            parameters.Add("@actionDisplayName", autoHealing.ActionDisplayName);
            parameters.Add("@attempts", autoHealing.Attempts);
            parameters.Add("@timeInterval", autoHealing.TimeInterval);
            parameters.Add("@filter", autoHealing.Filter);
            parameters.Add("@isActive", autoHealing.IsActive);
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);
            return parameters;
        }
        #endregion
    }
}
