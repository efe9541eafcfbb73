using Dapper;
using VALRITO.Models.Generic.Base.Time;
using CYNOVIK.Libraries.DAL.Base;
using CYNOVIK.Libraries.DAL.TableTypes;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access layer for the Config.UserNotification.
    /// </summary>
    public class UserNotifications : DataAccess
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserNotifications" /> class.
        /// </summary>
        /// <param name="connectionString">The connectionString.</param>
        /// <param name="currentUser">The current user.</param>
        public UserNotifications(string connectionString, string currentUser) : base(connectionString, currentUser)
        {
        }

        /// <summary>
        /// Gets UserNotifications from the database
        /// </summary>
        /// <param name="includeInactive">Whether to include inactive UserNotifications in the search results</param>
        /// <param name="numberOfItems">The number of items per page.</param>
        /// <param name="page">The page number.</param>
        /// <param name="filter">The filter string.</param>
        /// <param name="dateTimeRange">The date/time range.</param>
        /// <param name="orderBy">The order by.</param>
        /// <returns>List of UserNotifications</returns>
        public List<UserNotification> SelectAll(bool includeInactive, int numberOfItems, int page, string filter = "", DateTimeRange dateTimeRange = null, string orderBy = "")
        {
            var p = CreateDefaultFilter(includeInactive, filter, dateTimeRange);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                p.Add("@orderBy", orderBy);
            }
            return Query("cnfg_UserNotifications_SelectAll", p);
        }

        /// <summary>
        /// Creates the default filter.
        /// </summary>
        /// <param name="includeInactive">if set to <c>true</c> [include inactive].</param>
        /// <param name="filter">The filter.</param>
        /// <param name="dateTimeRange">The date/time range.</param>
        private static DynamicParameters CreateDefaultFilter(bool includeInactive, string filter, DateTimeRange dateTimeRange)
        {
            var p = new DynamicParameters();
            p.Add("@includeInactive", includeInactive);
            // An empty filter is left out so the procedure falls back to its own default for
            // @filter. A whitespace filter is still passed, unlike orderBy in SelectAll, which
            // skips whitespace too.
            if (!string.IsNullOrEmpty(filter))
                p.Add("@filter", filter);
            if (dateTimeRange != null)
            {
                // Both bounds are sent as DateTime2, which keeps the full .NET DateTime range and
                // precision. Plain DateTime would reject dates before 1753.
                p.Add("@dateTimeStart", dateTimeRange.Start, dbType: DbType.DateTime2);
                p.Add("@dateTimeEnd", dateTimeRange.End, dbType: DbType.DateTime2);
            }
            return p;
        }

        /// <summary>
        /// Counts the UserNotifications
        /// </summary>
        /// <param name="includeInactive">Whether to include inactive UserNotifications in the search results</param>
        /// <param name="filter">The filter used for the search on title</param>
        /// <param name="dateTimeRange">The date/time range.</param>
        /// <returns>Counts the number of UserNotifications that match the given criteria</returns>
        public int CountAll(bool includeInactive, string filter, DateTimeRange dateTimeRange = null)
        {
            // The count uses the same filter builder as SelectAll, so the total matches the rows
            // the paged list draws from.
            var p = CreateDefaultFilter(includeInactive, filter, dateTimeRange);
            return Count(p, "cnfg_UserNotifications_CountAll");
        }

        /// <summary>
        /// Selects UserNotifications filtered by role
        /// </summary>
        /// <param name="roleIds">The role ids.</param>
        public List<UserNotification> SelectActiveByRoles(List<int> roleIds)
        {
            var p = new DynamicParameters();
            p.AddIdTable(roleIds, "roleIds");
            return Query("cnfg_UserNotifications_SelectActiveByRoles", p);
        }

        /// <summary>
        /// Creates the default insert/update parameters.
        /// </summary>
        /// <param name="userNotification">The user notification.</param>
        /// <param name="correlationId">The correlation id.</param>
        private DynamicParameters CreateDefaultInsertUpdateParameters(UserNotification userNotification, Guid correlationId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@title", userNotification.Title);
            parameters.Add("@content", userNotification.Content);
            parameters.Add("@status", userNotification.Status);
            parameters.Add("@isPromoted", userNotification.IsPromoted);
            parameters.Add("@isGlobal", userNotification.IsGlobal);
            parameters.Add("@dateTimeStart", userNotification.StartDate, dbType: DbType.DateTime2);
            parameters.Add("@dateTimeEnd", userNotification.EndDate, dbType: DbType.DateTime2);
            // When Roles is null an empty table is still passed, so the procedure always receives
            // @roleIds.
            var uniqueRoles = new List<int>();
            if (userNotification.Roles != null)
            {
                // GetUniqueItemIds is used so that a role listed twice is sent only once.
                uniqueRoles = userNotification.Roles.GetUniqueItemIds();
            }
            // Role ids travel as a table-valued parameter rather than a list of scalar parameters.
            parameters.AddIdTable(uniqueRoles, "roleIds");
            parameters.Add("@domainUser", currentUser);
            parameters.Add("@correlationId", correlationId);
            return parameters;
        }

        /// <summary>
        /// Selects a UserNotification by id.
        /// </summary>
        /// <param name="userNotificationId">The userNotificationId.</param>
        public UserNotification SelectById(int userNotificationId)
        {
            var p = new DynamicParameters();
            p.Add("@userNotificationId", userNotificationId);
            // A missing id gives null rather than an exception.
            return Query("cnfg_UserNotifications_SelectById", p).FirstOrDefault();
        }

        /// <summary>
        /// Inserts a UserNotification
        /// </summary>
        /// <param name="userNotification">The UserNotification to insert</param>
        /// <param name="correlationId">The correlation id for use in the LogEntry</param>
        /// <returns>The UserNotification inserted into the database</returns>
        public UserNotification Insert(UserNotification userNotification, Guid correlationId)
        {
            var p = CreateDefaultInsertUpdateParameters(userNotification, correlationId);
            // Query opens its own connection inside this scope, so the connection enlists in the
            // ambient transaction. Work done by the procedure commits only once Complete runs.
            using (var scope = new TransactionScope(TransactionScopeOption.Required))
            {
                // Single throws unless the procedure returns exactly one notification row. If it
                // throws, Complete is skipped and disposing the scope rolls the insert back.
                var result = Query("cnfg_UserNotifications_Insert", p).Single();
                scope.Complete();
                return result;
            }
        }

        /// <summary>
        /// Update a UserNotification
        /// </summary>
        /// <param name="userNotification">The UserNotification to update.</param>
        /// <param name="correlationId">The correlation id for use in the LogEntry.</param>
        public UserNotification Update(UserNotification userNotification, Guid correlationId)
        {
            var p = CreateDefaultInsertUpdateParameters(userNotification, correlationId);
            // Value throws when the notification has no id, so Update needs a notification that
            // has already been stored.
            p.Add("@userNotificationId", userNotification.UserNotificationId.Value);
            using (var scope = new TransactionScope(TransactionScopeOption.Required))
            {
                var result = Query("cnfg_UserNotifications_Update", p).Single();
                scope.Complete();
                return result;
            }
        }

        /// <summary>
        /// Deletes a UserNotification from the database
        /// </summary>
        /// <param name="userNotification">The UserNotification to delete</param>
        /// <param name="correlationId">The correlation id for use in the LogEntry</param>
        public virtual void Delete(UserNotification userNotification, Guid correlationId)
        {
            var p = new DynamicParameters();
            // Unlike Update, the id goes through as a nullable. A notification without an id
            // passes a null id to the procedure instead of throwing.
            p.Add("@userNotificationId", userNotification.UserNotificationId);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);
            Execute(p, "cnfg_UserNotifications_Delete");
        }

        /// <summary>
        /// Queries the database.
        /// </summary>
        /// <param name="procedureName">Name of the procedure.</param>
        /// <param name="p">DynamicParameters</param>
        private List<UserNotification> Query(string procedureName, DynamicParameters p)
        {
            UserNotification currentUserNotification = null;

            var userNotification = new List<UserNotification>();
            using (var sqlConnection = GetSqlConnection())
            {
                // Dapper maps each row to a notification plus an optional role. The rows are split
                // at the "RoleId" column, so every column from RoleId onward fills the Role.
                // Renaming that column in the procedure output would leave Role unmapped.
                sqlConnection.Query<UserNotification, Role, UserNotification>(procedureName,
                    (u, r) => {
                        // Grouping assumes rows for one notification arrive together. A
                        // notification whose rows are split apart would show up twice in the list,
                        // each copy holding only part of its roles. For example, rows with ids 1,
                        // 1, 2, 1 give three entries.
                        if (currentUserNotification == null || currentUserNotification.UserNotificationId != u.UserNotificationId)
                        {
                            // The mapped object's Roles are replaced with an empty list before any
                            // role is added, so only roles from the result rows ever appear.
                            u.Roles = new List<Role>();
                            userNotification.Add(u);
                            currentUserNotification = u;
                        }
                        // A notification with no roles comes back as one row with no role, which
                        // maps to a null Role. That keeps the notification in the result with an
                        // empty Roles list.
                        if (r != null)
                        {
                            currentUserNotification.Roles.Add(r);
                        }
                        return currentUserNotification;
                    },
                    p, splitOn: "RoleId", commandTimeout: 300, commandType: CommandType.StoredProcedure
                    );
            }
            return userNotification;
        }
    }
}
