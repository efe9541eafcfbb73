using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using Dapper;
using VALRITO.Libraries.Common.Generic;

using User = CYNOVIK.Libraries.Model.Config.User;
using Role = CYNOVIK.Libraries.Model.Config.Role;

using Id_Comparer = CYNOVIK.Libraries.Model.Config.Comparers.Role_Id_Comparer;

namespace CYNOVIK.Libraries.DAL.Config
{
    /// <summary>
    /// Data access for users and their role links; every call goes through stored procedures and
    /// runs as the current user passed to the base class.
    /// </summary>
    public class Users : Base.DataAccess
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="Users"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="currentUser">The current user.</param>
        public Users(string connectionString, string currentUser) : base(connectionString, currentUser) { }

        /// <summary>
        ///     Selects all <see cref="User" /> objects.
        /// </summary>
        /// <param name="includeDeleted">if set to <c>true</c> inlcudes deleted records.</param>
        /// <returns></returns>
        public IList<User> SelectAll(bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);

            // Without paging arguments the procedure receives only the deleted flag, so paging is
            // left to whatever defaults the procedure has.
            return Query("cnfg_Users_SelectAll", p).ToList();
        }
        /// <summary>
        ///     Selects all <see cref="User" /> objects.
        /// </summary>
        /// <param name="includeDeleted">if set to <c>true</c> inlcudes deleted records.</param>
        /// <param name="numberOfItems">The number of items per page.</param>
        /// <param name="page">The page you are currently on.</param>
        /// <returns></returns>
        public IList<User> SelectAll(bool includeDeleted, int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            p.Add("@numberOfItems", numberOfItems);
            p.Add("@page", page);
            // An empty filter is left out rather than sent as an empty string, so the procedure
            // sees its own default for the search term.
            if (!string.IsNullOrEmpty(filter))
                p.Add("@s", filter);
            // A whitespace-only order is also left out, unlike the filter, which is sent when it
            // holds only spaces.
            if (!string.IsNullOrWhiteSpace(orderBy))
                p.Add("@orderBy", orderBy);

            return Query("cnfg_Users_SelectAll", p).ToList();
        }
        /// <summary>
        ///     Counts all.
        /// </summary>
        /// <param name="includeDeleted">if set to <c>true</c> inlcudes deleted records.</param>
        /// <param name="filter">TThe filter.</param>
        /// <returns></returns>
        public int CountAll(bool includeDeleted, string filter)
        {
            var p = new DynamicParameters();
            p.Add("@includeDeleted", includeDeleted);
            // Keep this rule the same as in the paged select so that counts and pages agree for
            // the same filter.
            if (!string.IsNullOrEmpty(filter))
                p.Add("@s", filter);

            return Count(p, "cnfg_Users_CountAll");
        }
        /// <summary>
        ///     Selects by role Id.
        /// </summary>
        /// <param name="roleId">The role identifier.</param>
        /// <param name="includeDeleted">if set to <c>true</c> inlcudes deleted records.</param>
        /// <returns></returns>
        public IList<User> SelectByRoleId(int roleId, bool includeDeleted)
        {
            var p = new DynamicParameters();
            p.Add("@roleId", roleId);
            p.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Users_SelectByRoleId", p).ToList();
        }

        /// <summary>
        ///     Inserts this instance.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public virtual User Insert(User user)
        {
            // One correlation id ties the user row and every role link written below into a single
            // audited change.
            var correlationId = SequentialGuid.NewSequentialGuid();
            var p = new DynamicParameters();
            p.Add("@domain", user.DomainName);
            p.Add("@name", user.UserName);
            p.Add("@description", user.Description);
            p.Add("@mailAddress", user.MailAddress);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            User newUser;
            // The user row and its role links commit together; if a role insert throws, the scope
            // is not completed and the new user is rolled back.
            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                newUser = Query("cnfg_Users_Insert", p).First();
                // Roles are copied from the input because the row returned by the insert carries
                // only roles that already exist in the database.
                newUser.Roles = user.Roles;
                // Passing no old roles makes every requested role an insert.
                InsertOrUpdateRolesInUser(newUser, null, correlationId);
                ts.Complete();
            }
            // The user is re-read after the scope closes, so the result reflects the committed
            // roles rather than the input object.
            return SelectById(newUser.UserId.Value);
        }
        /// <summary>
        ///     Updates the specified user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public virtual User Update(User user)
        {
            var correlationId = SequentialGuid.NewSequentialGuid();
            var p = new DynamicParameters();
            p.Add("@userId", user.UserId.Value);
            p.Add("@domain", user.DomainName);
            p.Add("@name", user.UserName);
            p.Add("@description", user.Description);
            p.Add("@mailAddress", user.MailAddress);
            p.Add("@isActive", user.IsActive);
            p.Add("@isDeleted", user.IsDeleted);
            p.Add("@domainUser", currentUser);
            p.Add("@correlationId", correlationId);

            using (var ts = new TransactionScope(TransactionScopeOption.Required))
            {
                // The result is discarded; the call is made only for its write.
                Query("cnfg_Users_Update", p).SingleOrDefault();

                var rolesDAL = new Roles(connectionString, currentUser);
                // The old roles are read inside the same scope, so the role diff and the update
                // see one consistent state.
                var oldRoles = rolesDAL.SelectByUserId(user.UserId.Value, true).ToList();

                // Removals run before inserts, and both compare roles by id only, so a role kept
                // across the update is neither deleted nor inserted again.
                DeleteRolesInUser(user, oldRoles, correlationId);
                InsertOrUpdateRolesInUser(user, oldRoles, correlationId);

                ts.Complete();
            }
            return SelectById(user.UserId.Value);
        }
        /// <summary>
        ///     Deletes the roles in user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="oldRoles">The old roles.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        private void DeleteRolesInUser(User user, List<Role> oldRoles, System.Guid correlationId)
        {
            // The user's roles must not be null here, or Except throws; unlike the insert path,
            // this method has no null guard.
            var removedRoles = oldRoles.Except(user.Roles, new Id_Comparer()).ToList();
            foreach (var role in removedRoles)
            {
                var p = new DynamicParameters();
                p.Add("@userId", user.UserId.Value);
                p.Add("@roleId", role.RoleId.Value);
                p.Add("@domainUser", currentUser);
                p.Add("@correlationId", correlationId);
                this.Execute(p, "cnfg_UsersInRoles_DeleteByUserIdAndRoleId");
            }
        }
        /// <summary>
        ///     Inserts the roles in user.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="oldRoles">The old roles.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        private void InsertOrUpdateRolesInUser(User user, List<Role> oldRoles, System.Guid correlationId)
        {
            // A user with no roles returns before any insert, and the update path still removes
            // all old roles first.
            if (user.Roles == null || user.Roles.Count == 0)
                return;
            if (oldRoles == null)
                oldRoles = new System.Collections.Generic.List<Role>();

            foreach (var role in user.Roles)
            {
                // Only roles missing from the old set are inserted, so a link that already exists
                // never becomes a duplicate.
                if (!oldRoles.Contains(role, new Id_Comparer()))
                {
                    var p = new DynamicParameters();
                    p.Add("@roleId", role.RoleId);
                    p.Add("@userId", user.UserId);
                    p.Add("@domainUser", currentUser);
                    p.Add("@correlationId", correlationId);

                    this.Execute(p, "cnfg_UsersInRoles_Insert");
                }
            }
        }
        /// <summary>
        ///     Selects the <see cref="User" /> that matches <see cref="User.UserId" />
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns>
        ///     <see cref="User" />
        /// </returns>
        [System.Obsolete("Use SelectById", true)]
        public virtual User SelectByKey(int? userId)
        {
            return SelectById(userId.Value);
        }
        /// <summary>
        /// Selects the by identifier.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <returns></returns>
        public User SelectById(int userId)
        {
            var p = new DynamicParameters();
            p.Add("@userId", userId);

            // Returns null when no user has this id.
            return Query("cnfg_Users_SelectByKey", p).FirstOrDefault();
        }
        /// <summary>
        /// Selects the by full name.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="includeDeleted">if set to <c>true</c> [include deleted].</param>
        /// <returns></returns>
        public virtual User SelectByFullName(string userName, string domain, bool includeDeleted = false)
        {
            var p = new DynamicParameters();
            p.Add("@name", userName);
            p.Add("@domain", domain);
            p.Add("@includeDeleted", includeDeleted);

            return Query("cnfg_Users_SelectByDomainAndName", p).FirstOrDefault();
        }
        /// <summary>
        ///     Deletes the specified user.
        /// </summary>
        /// <param name="user">The user.</param>
        public virtual void Delete(User user)
        {
            // This path uses plain SqlClient parameters instead of Dapper, and it does not pass a
            // correlation id.
            var userIdParam = new System.Data.SqlClient.SqlParameter("@userId", SqlDbType.Int);
            var domainUserParam = new System.Data.SqlClient.SqlParameter("@domainUser", SqlDbType.VarChar);

            userIdParam.Value = user.UserId;
            domainUserParam.Value = currentUser;

            using (var conn = GetSqlConnection())
            {
                using (var command = GetSqlCommand(conn, "cnfg_Users_Delete",
                    new List<System.Data.SqlClient.SqlParameter> { userIdParam, domainUserParam }))
                    command.ExecuteNonQuery();
            }
        }

        /// <summary>
        ///     Returns the <see cref="User" /> objects based on the passed in stored procedure
        /// </summary>
        /// <param name="procedureName">Name of the stored procedure.</param>
        /// <param name="p">For Query args.</param>
        /// <returns>
        ///     The users with their roles.
        /// </returns>
        private IEnumerable<User> Query(string procedureName, Dapper.DynamicParameters p)
        {
            // Rows arrive one per user-role pair, so consecutive rows with the same user id are
            // folded into one user. This relies on the procedure ordering rows by user id;
            // unordered rows would produce the same user more than once.
            User current = null;
            var retVal = new System.Collections.Generic.List<User>();

            using (var conn = GetSqlConnection())
                conn.Query<User, Role, User>(procedureName, (u, r) =>
                {
                    if (current == null || current.UserId != u.UserId)
                    {
                        // The display name is built once, on the first row for each user, as
                        // domain, backslash, name.
                        u.DomainUserName = u.Domain + @"\" + u.Name;
                        u.Roles = new System.Collections.ObjectModel.Collection<Role>();
                        retVal.Add(u);
                        current = u;
                    }

                    // A user without roles comes back as a single row with a null role, so the
                    // user keeps an empty role collection.
                    if (r != null)
                        current.Roles.Add(r);

                    // The collected list is returned instead of Dapper's mapped output, which
                    // holds one entry per row.
                    return current;
                }, p, splitOn: "RoleId", commandType: CommandType.StoredProcedure);

            return retVal;
        }
        /// <summary>
        /// Gets the DB user.
        /// </summary>
        /// <returns></returns>
        public User GetDBUser()
        {
            var retVal = new User();

            using (var conn = GetSqlConnection())
            {
                // A timeout of zero means no time limit for this command.
                var command = new System.Data.SqlClient.SqlCommand
                {
                    CommandText = "SELECT SYSTEM_USER",
                    CommandType = CommandType.Text,
                    Connection = conn,
                    CommandTimeout = 0
                };
                // Only the login name of the connection is filled in; all other user fields stay
                // at their defaults.
                retVal.DomainUserName = (string)command.ExecuteScalar();
            }

            return retVal;
        }
    }
}
