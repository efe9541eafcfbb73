/*
 * Manages applications through one application context: listing, counting, lookup by id, name,
 * monitor agent, message view or article, plus insert, update, delete and restore. The "All"
 * methods pass true and the "Active" methods pass false as the first context argument, and the
 * paged and counted forms also narrow by a filter text and a sourceIds string. Each write accepts
 * an optional correlation id and passes it to the context unchanged. Save and Restore both go
 * through Insert and Update, so a change to those two methods affects all of the write paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    public class ApplicationManager
    {
        /// <summary>
        /// Shared by every method and never replaced, so all calls use the constructor's connection
        /// string and user.
        /// </summary>
        readonly DAL.Config.Applications _applicationContext;

        public ApplicationManager(string connectionString, string domainUser)
        {
            _applicationContext = new DAL.Config.Applications(connectionString, domainUser);
        }

        public IList<Application> GetAll()
        {
            return _applicationContext.SelectAll(true);
        }

        public IList<Application> GetAllActive()
        {
            return _applicationContext.SelectAll(false);
        }

        public IList<Application> GetAll(int numberOfItems, int page, string filter = "", string sourceIds = "", string orderBy = "")
        {
            // sourceIds is passed to the context as a single string; it and the filter should
            // match what CountAll receives, so that counts and pages describe the same set.
            return _applicationContext.SelectAll(true, numberOfItems, page, filter, sourceIds, orderBy).ToList();
        }

        public IList<Application> GetAllActive(int numberOfItems, int page, string filter = "", string sourceIds = "", string orderBy = "")
        {
            return _applicationContext.SelectAll(false, numberOfItems, page, filter, sourceIds, orderBy).ToList();
        }

        public int CountAll(string filter = "", string sourceIds = "")
        {
            return _applicationContext.CountAll(true, filter, sourceIds);
        }

        public int CountAllActive(string filter = "", string sourceIds = "")
        {
            return _applicationContext.CountAll(false, filter, sourceIds);
        }

        [System.Obsolete("Use GetById")]
        public Application GetByKey(int applicationId)
        {
            return GetById(applicationId);
        }

        public Application GetById(int applicationId)
        {
            return _applicationContext.SelectById(applicationId);
        }

        public Application GetByName(string name)
        {
            return _applicationContext.SelectByName(name);
        }

        public IList<Application> GetByMonitorAgentId(int sourceId)
        {
            // sourceId is passed on as the monitor agent id; true includes every application for
            // that agent and GetActiveByMonitorAgentId passes false.
            return _applicationContext.SelectByMonitorAgentId(sourceId, true);
        }

        public IList<Application> GetActiveByMonitorAgentId(int sourceId)
        {
            return _applicationContext.SelectByMonitorAgentId(sourceId, false);
        }

        public IList<Application> GetAllByMessageViewId(int messageViewId)
        {
            return _applicationContext.SelectAllByMessageViewId(messageViewId);
        }

        public List<Application> GetAllByArticleId(int articleId)
        {
            return _applicationContext.SelectAllByArticleId(articleId);
        }

        public IList<Application> GetAllRelatedByMessageViewId(int messageViewId, int numberOfItems, int page, string filter = "", string orderBy = null)
        {
            // orderBy defaults to null here rather than the empty string used by the other paged
            // methods, and it reaches the context as it is.
            return _applicationContext.SelectAllRelatedByMessageViewId(messageViewId, numberOfItems, page, filter, orderBy);
        }

        public int CountAllRelatedByMessageViewId(int messageViewId, string filter = "")
        {
            return _applicationContext.CountAllRelatedByMessageViewId(messageViewId, filter);
        }

        public Application Insert(Application application, Guid? correlationId = null)
        {
            return _applicationContext.Insert(application, correlationId);
        }

        public Application Update(Application application, Guid? correlationId = null)
        {
            return _applicationContext.Update(application, correlationId);
        }

        public Application Save(Application application, Guid? correlationId = null)
        {
            // A missing ApplicationId means a new application, which goes to Insert; otherwise
            // Update runs. The correlation id goes to either branch.
            if (!application.ApplicationId.HasValue)
                return Insert(application, correlationId);

            return Update(application, correlationId);
        }

        public void Delete(Application application, Guid? correlationId = null)
        {
            _applicationContext.Delete(application, correlationId);
        }

        public Application Restore(int applicationId, Guid? correlationId = null)
        {
            Application application = GetById(applicationId);
            application.IsDeleted = false;

            // This goes through Save, which picks Update because an application loaded by id
            // carries its ApplicationId; a null from GetById would throw on the line above.
            return Save(application, correlationId);
        }

        public bool IsNameAvailable(string applicationName)
        {
            // A name counts as taken whenever SelectByName returns any application; how names are
            // compared is decided by the context.
            var application = _applicationContext.SelectByName(applicationName);

            if (application == null)
            {
                return true;
            }
            return false;
        }
    }
}
