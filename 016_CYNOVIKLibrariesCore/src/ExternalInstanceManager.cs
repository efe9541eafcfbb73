/*
 * Lists, counts, reads, saves, deletes and restores external instances through one
 * ExternalInstances context. The list and count methods come in pairs: the "All" form passes true
 * and the "Active" form passes false as the first argument. Save chooses update or insert by
 * whether an ExternalInstanceId is set. Restore reloads an instance, clears IsDeleted and updates
 * it directly.
 */
using System.Collections.Generic;

using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;
using System.Linq;

namespace CYNOVIK.Libraries.Core
{
    public class ExternalInstanceManager
    {
        private readonly ExternalInstances externalInstanceContext;

        public ExternalInstanceManager(string connectionString, string domainUser)
        {
            externalInstanceContext = new ExternalInstances(connectionString, domainUser);
        }

        public IList<ExternalInstance> GetAll()
        {
            // The overloads with no arguments return every instance with no paging; the paged
            // overloads below take page size, page number, filter and order.
            return externalInstanceContext.SelectAll(true);
        }

        public IList<ExternalInstance> GetAllActive()
        {
            return externalInstanceContext.SelectAll(false);
        }

        public IList<ExternalInstance> GetAll(int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            // Filter and orderBy default to empty strings. ToList turns the SelectAll result into
            // the IList this method returns.
            return externalInstanceContext.SelectAll(true, numberOfItems, page, filter, orderBy).ToList();
        }

        public IList<ExternalInstance> GetAllActive(int numberOfItems, int page, string filter = "", string orderBy = "")
        {
            return externalInstanceContext.SelectAll(false, numberOfItems, page, filter, orderBy).ToList();
        }

        public int CountAll(string filter = "")
        {
            return externalInstanceContext.CountAll(true, filter);
        }

        public int CountAllActive(string filter = "")
        {
            return externalInstanceContext.CountAll(false, filter);
        }


        /// <summary>
        /// Kept only as a forwarder to GetById, so both names return the same result.
        /// </summary>
        [System.Obsolete("Use GetById")]
        public ExternalInstance GetByKey(int externalInstanceId)
        {
            return GetById(externalInstanceId);
        }

        public ExternalInstance GetById(int externalInstanceId)
        {
            return externalInstanceContext.SelectById(externalInstanceId);
        }

        public ExternalInstance GetByName(string name)
        {
            return externalInstanceContext.SelectByName(name);
        }

        public ExternalInstance Insert(ExternalInstance externalInstance)
        {
            return externalInstanceContext.Insert(externalInstance);
        }

        public void Delete(ExternalInstance externalInstance)
        {
            externalInstanceContext.Delete(externalInstance);
        }

        public ExternalInstance Restore(int externalInstanceId)
        {
            // Restore goes straight to Update instead of Save, because the loaded instance is
            // already stored.
            ExternalInstance externalInstance = GetById(externalInstanceId);
            externalInstance.IsDeleted = false;
            return externalInstanceContext.Update(externalInstance);
        }

        public virtual ExternalInstance Save(ExternalInstance externalInstance)
        {
            // Having an id means update; having none means insert. The result is the object
            // returned by the context.
            if (externalInstance.ExternalInstanceId.HasValue)
            {
                return externalInstanceContext.Update(externalInstance);
            }
            else
            {
                return externalInstanceContext.Insert(externalInstance);
            }
        }

        public bool IsNameAvailable(string externalInstanceName)
        {
            // Returns true only when no instance has this name.
            ExternalInstance findExternalInstanceName = externalInstanceContext.SelectByName(externalInstanceName);
            if (findExternalInstanceName == null)
                return true;

            return false;
        }
    }
}
