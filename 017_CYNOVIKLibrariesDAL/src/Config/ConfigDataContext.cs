/*
 * Loads users and roles once at construction, through the Users and Roles data-access classes, and
 * exposes those snapshots as IQueryable.
 */
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.DAL.Config
{
	public class ConfigDataContext
	{
        private readonly IEnumerable<User> users;
        private readonly IEnumerable<Role> roles;

        public ConfigDataContext(string connectionString, string currentUser)
        {
            var userDataAccess= new Users(connectionString, currentUser);
            users = userDataAccess.SelectAll(false);
            var roleDataAccess = new Roles(connectionString, currentUser);
            roles = roleDataAccess.SelectAll(true);
        }

        /// <summary>
        /// AsQueryable wraps the in-memory snapshot, so LINQ runs in process and never sees later
        /// database changes.
        /// </summary>
        public IQueryable<User> Users
        {
            get 
            {
                return users.AsQueryable();
            }
        }

        public IQueryable<Role> Roles
        {
            get
            {
                return roles.AsQueryable();
            }
        }
	}
}
