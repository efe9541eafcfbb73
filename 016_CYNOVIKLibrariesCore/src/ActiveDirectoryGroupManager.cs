/*
 * Wraps the ActiveDirectoryGroups data context with saving, listing, counting, restore and
 * full-name lookup of directory groups. Most reads go straight to the context. GetAllActive() and
 * GetByFullName go through the cache from BaseManager, under keys starting
 * "ActiveDirectoryGroupManager_". Save and Delete call InvalidateCache once the write returns, so
 * cached group, role and user reads in this cache do not outlive a write made here.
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
	public class ActiveDirectoryGroupManager : BaseManager
	{
		private readonly ActiveDirectoryGroups activeDirectoryGroupContext;

		public ActiveDirectoryGroupManager(string connectionString, string currentUser)
			: base(connectionString, currentUser)
		{
			activeDirectoryGroupContext = new ActiveDirectoryGroups(connectionString, currentUser);
		}

		public virtual ActiveDirectoryGroup Save(ActiveDirectoryGroup activeDirectoryGroup)
		{
			if (activeDirectoryGroup == null)
			{
				throw new ArgumentNullException("activeDirectoryGroup must be set");
			}
			// A group with an id is updated and one without is inserted; the object the context
			// returns replaces the argument.
			if (activeDirectoryGroup.ActiveDirectoryGroupId.HasValue)
			{
				activeDirectoryGroup = activeDirectoryGroupContext.Update(activeDirectoryGroup);
			}
			else
			{
				activeDirectoryGroup = activeDirectoryGroupContext.Insert(activeDirectoryGroup);
			}
			InvalidateCache();
			return activeDirectoryGroup;
		}

		public virtual int CountAllActive(string filter)
		{
			// Passes false where CountAll passes true; that flag is the only difference between
			// the two counts.
			return activeDirectoryGroupContext.CountAll(false, filter);
		}

		public virtual int CountAll(string filter)
		{
			return activeDirectoryGroupContext.CountAll(true, filter);
		}

		public virtual List<ActiveDirectoryGroup> GetAll()
		{
			return activeDirectoryGroupContext.SelectAll(true);
		}

		public virtual List<ActiveDirectoryGroup> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return activeDirectoryGroupContext.SelectAll(true, numberOfItems, page, filter, orderBy);
		}

		public List<ActiveDirectoryGroup> GetAllActive()
		{
            var cacheKey = "ActiveDirectoryGroupManager_GetAllActive";
			// Cached for an absolute 30 seconds; the paged overload below is never cached.
			return _cache.GetOrAdd(cacheKey, () =>
					{
						return activeDirectoryGroupContext.SelectAll(false);
					}, DateTimeOffset.Now.AddSeconds(30) );
		}

		public List<ActiveDirectoryGroup> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "")
		{
			return activeDirectoryGroupContext.SelectAll(false, numberOfItems, page, filter, orderBy);
		}

		public virtual List<ActiveDirectoryGroup> GetAllByRoleId(int roleId)
		{
			return activeDirectoryGroupContext.SelectByRoleId(roleId, true);
		}

		public List<ActiveDirectoryGroup> GetAllActiveByRoleId(int roleId)
		{
			return activeDirectoryGroupContext.SelectByRoleId(roleId, false);
		}

		public virtual void Delete(ActiveDirectoryGroup activeDirectoryGroup)
		{
			activeDirectoryGroupContext.Delete(activeDirectoryGroup);
			InvalidateCache();
		}

		public ActiveDirectoryGroup Restore(int key)
		{
			// A key with no row makes the next line throw NullReferenceException.
			var activeDirectoryGroup = GetById(key);
			activeDirectoryGroup.IsDeleted = false;
			return Save(activeDirectoryGroup);
		}

		[Obsolete("Use GetById")]
		public ActiveDirectoryGroup GetByKey(int activeDirectoryGroupId)
		{
            return GetById(activeDirectoryGroupId);
		}

		public ActiveDirectoryGroup GetById(int activeDirectoryGroupId)
		{
			return activeDirectoryGroupContext.SelectById(activeDirectoryGroupId);
		}

		public ActiveDirectoryGroup GetByFullName(string fullName)
		{
			// A null name throws NullReferenceException here; a name without a backslash throws
			// ArgumentException.
			if (!fullName.Contains("\\"))
			{
				throw new ArgumentException("Parameter is not a valid, full name format is: (domain\\activeDirectoryGroup)");
			}
            return _cache.GetOrAdd("ActiveDirectoryGroupManager_GetByFullName_" + fullName, () =>
                    {
                        // "DOM\\Admins" looks up name "Admins" in domain "DOM"; text after a
                        // second backslash is ignored. The result is kept 15 seconds under the
                        // full string as given.
                        return activeDirectoryGroupContext.SelectByFullName(fullName.Split('\\')[1], fullName.Split('\\')[0]);
                    }, DateTimeOffset.Now.AddSeconds(15));
		}

		public bool IsNameAvailable(string domainGroupName)
		{
			// Goes through the cached lookup, so a group added elsewhere may read as available for
			// up to 15 seconds.
			if (GetByFullName(domainGroupName) != null)
			{
				return false;
			}
			return true;
		}

		public void InvalidateCache()
		{
            //Invalidate cache
            _cache.Invalidate(new List<string>(){
                "ActiveDirectoryGroupManager_",
                "RoleManager_",
                "UserManager_"});
		}
	}
}
