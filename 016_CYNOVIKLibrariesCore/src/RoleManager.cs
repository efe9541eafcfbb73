/*
 * Manages roles over the Roles data context: listing, counting, lookup by id or name and links to
 * message views and directory groups. Save and Delete clear the group, role and user prefixes in
 * the shared cache after writing. Reads here are not cached. Restore brings in
 * ActiveDirectoryGroupManager to reload a role's groups before saving.
 */
using System;
using System.Collections.Generic;
using VALRITO.Libraries.Common.Generic;
using CYNOVIK.Libraries.Core.Extensions;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
	public class RoleManager : BaseManager
	{
		private readonly Roles rolesContext;
		/// <summary>
		/// Kept so Restore can build an ActiveDirectoryGroupManager on the same database.
		/// </summary>
		private readonly string _connectionString;

		public RoleManager(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
			_connectionString = connectionString;
			rolesContext = new Roles(connectionString, currentUser);
		}

		public IList<Role> GetAllActive()
		{
			return rolesContext.SelectAll(false);
		}

		public IList<Role> GetAllActive(int numberOfItems, int page, string s, string orderBy = "")
		{
			return rolesContext.SelectAll(false, numberOfItems, page, s, orderBy);
		}

		public IList<Role> GetAll()
		{
			return rolesContext.SelectAll(true);
		}

		public IList<Role> GetAll(int numberOfItems, int page, string s, string orderBy = "")
		{
			return rolesContext.SelectAll(true, numberOfItems, page, s, orderBy);
		}

		public virtual int CountAllActive(string filter)
		{
			// Passes false where CountAll passes true; that flag is the only difference between
			// the two counts.
			return rolesContext.CountAllRoles(false, filter);
		}

		public virtual int CountAll(string filter)
		{
			return rolesContext.CountAllRoles(true, filter);
		}

		public IList<Role> GetAllByMessageViewId(int messageViewId)
		{
			return rolesContext.SelectByMessageViewId(messageViewId, true);
		}

		public IList<Role> GetAllActiveByMessageViewId(int messageViewId)
		{
			return rolesContext.SelectByMessageViewId(messageViewId, false);
		}

		public List<Role> GetAllByActiveDirectoryGroupId(int activeDirectoryGroupId)
		{
			return rolesContext.SelectByActiveDirectoryGroupId(activeDirectoryGroupId, true);
		}

		public List<Role> GetAllActiveByActiveDirectoryGroupId(int activeDirectoryGroupId)
		{
			return rolesContext.SelectByActiveDirectoryGroupId(activeDirectoryGroupId, false);
		}

		public virtual void Delete(Role role)
		{
			rolesContext.Delete(role);
			InvalidateCache();
		}

		public virtual Role Save(Role role)
		{
			// The overload without an id makes a fresh sequential one, so every save carries a
			// correlation id.
			var correlationId = SequentialGuid.NewSequentialGuid();
			return Save(role, (Guid)correlationId);
		}

		public Role Save(Role role, Guid correlationId)
		{
			if (role == null)
			{
				throw new ArgumentNullException("Role can not be null on save");
			}
			Role savedRole;
			// A role with an id is updated and one without is inserted; the cache is cleared only
			// after the write returns.
			if (role.RoleId.HasValue)
			{
				savedRole = rolesContext.Update(role, correlationId);
			}
			else
			{
				savedRole = rolesContext.Insert(role, correlationId);
			}
			InvalidateCache();
			return savedRole;
		}

		public Role Restore(int roleId)
		{
			// A missing id makes the next line throw NullReferenceException.
			var role = GetById(roleId);
			role.IsDeleted = false;
			var activeDirectoryGroupManager = new ActiveDirectoryGroupManager(_connectionString, _currentUser);
			// Loads all groups tied to the role, inactive ones included, so the update carries the
			// group list as stored in the database.
			role.ActiveDirectoryGroups = activeDirectoryGroupManager.GetAllByRoleId(roleId);
			return Save(role);
		}

		[Obsolete("Use GetById")]
		public Role GetByKey(int roleId)
		{
			return GetById(roleId);
		}

		public Role GetById(int roleId)
		{
			return rolesContext.SelectById(roleId);
		}

		public Role GetByName(string name)
		{
			return rolesContext.SelectByName(name);
		}

		public bool IsNameAvailable(string roleName)
		{
			// Queries the context directly, with no cache, so the answer reflects the database at
			// call time.
			if (rolesContext.SelectByName(roleName) != null)
			{
				return false;
			}
			return true;
		}

		public void InvalidateCache()
		{
			_cache.Invalidate(new List<string>(){
				"ActiveDirectoryGroupManager_",
				"RoleManager_",
				"UserManager_"});
		}
	}
}
