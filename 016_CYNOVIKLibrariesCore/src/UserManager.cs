/*
 * Manages users over the Users data context: saving, listing, counting, lookup by id, role or
 * domain\name, restore, and a check of the database login. GetByFullName is the only cached read.
 * Save and Delete clear the group, role and user prefixes in the shared cache after writing.
 * IsNameAvailable bypasses the cache so it sees the database at call time.
 */
using System;
using LazyCache;
using System.Collections.Generic;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
	public class UserManager : BaseManager
	{
		private readonly Users usersContext;

		public UserManager(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
			usersContext = new Users(connectionString, currentUser);
		}

		public virtual User Save(User user)
		{
			if (user == null)
			{
				throw new ArgumentNullException("user");
			}
			User savedUser;
			// A user with an id is updated and one without is inserted; the cache is cleared after
			// either path returns.
			if (user.UserId.HasValue)
			{
				savedUser = usersContext.Update(user);
			}
			else
			{
				savedUser = usersContext.Insert(user);
			}
			InvalidateCache();
			return savedUser;
		}

		public virtual int CountAllActive(string filter)
		{
			// Passes false where CountAll passes true; that flag is the only difference between
			// the two counts.
			return usersContext.CountAll(false, filter);
		}

		public virtual int CountAll(string filter)
		{
			return usersContext.CountAll(true, filter);
		}

		public virtual IList<User> GetAll()
		{
			return usersContext.SelectAll(true);
		}

		public virtual IList<User> GetAll(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return usersContext.SelectAll(true, numberOfItems, page, s, orderBy);
		}

		public IList<User> GetAllActive()
		{
			return usersContext.SelectAll(false);
		}

		public IList<User> GetAllActive(int numberOfItems, int page, string s = "", string orderBy = "")
		{
			return usersContext.SelectAll(false, numberOfItems, page, s, orderBy);
		}

		public virtual IList<User> GetAllByRoleId(int roleId)
		{
			return usersContext.SelectByRoleId(roleId, true);
		}

		public IList<User> GetAllActiveByRoleId(int roleId)
		{
			return usersContext.SelectByRoleId(roleId, false);
		}

		public virtual void Delete(User user)
		{
			usersContext.Delete(user);
			InvalidateCache();
		}

		public User Restore(int key)
		{
			// A missing id makes the next line throw NullReferenceException.
			var user = GetById(key);
			user.IsDeleted = false;
			return Save(user);
		}

		[Obsolete("Use GetById")]
		public User GetByKey(int userId)
		{
            return GetById(userId);
		}

        public User GetById(int userId)
        {
            return usersContext.SelectById(userId);
        }

		public User GetByFullName(string fullName, bool includeDeleted = false)
		{
			// A null name throws NullReferenceException; one with no backslash throws
			// ArgumentException.
			if (!fullName.Contains("\\"))
			{
				throw new ArgumentException("Parameter is not a valid full name (domain\\user)");
			}
			// The key includes includeDeleted, so "DOM\\name" with false and with true are cached
			// as two entries, each kept 15 seconds.
			return _cache.GetOrAdd(string.Format("UserManager_GetByFullName_{0}_{1}", fullName, includeDeleted), () =>
					{
						// Index 1 is the account name and index 0 the domain, so "DOM\\name"
						// searches name "name" in domain "DOM".
						return usersContext.SelectByFullName(fullName.Split('\\')[1], fullName.Split('\\')[0], includeDeleted);
					}, DateTimeOffset.Now.AddSeconds(15));
		}

		public bool IsNameAvailable(string domainUserName)
		{
			if (!domainUserName.Contains("\\"))
			{
				throw new ArgumentException("Parameter is not a valid full name. Format is: (domain\\user)");
			}
			// Passes true so deleted users also count, meaning a name held by a deleted user is
			// still unavailable.
			if (usersContext.SelectByFullName(domainUserName.Split('\\')[1], domainUserName.Split('\\')[0], true) != null)
			{
				return false;
			}
			return true;
		}

		public bool ValidateConnectionStringForUser(User onlineUser)
		{
			// Asks the context which user the connection is running as.
			var dbUser = usersContext.GetDBUser();

			if (dbUser == null)
			{
				return false;
			}
			else if (dbUser.DomainUserName.ToLower() != onlineUser.DomainUserName.ToLower())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Private here, so outside callers cannot clear user entries through this manager.
		/// </summary>
		private void InvalidateCache()
		{
            //Invalidate cache
            _cache.Invalidate(new List<string>(){
                "ActiveDirectoryGroupManager_",
                "RoleManager_",
                "UserManager_"});
		}
	}
}
