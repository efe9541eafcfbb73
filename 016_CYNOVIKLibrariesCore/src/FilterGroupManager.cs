/*
 * Fetches the filter groups attached to a log view through a FilterGroups context built from the
 * connection fields set by BaseManager.
 */
using System.Collections.Generic;

using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    public class FilterGroupManager : BaseManager
    {
        #region Constructors

        private readonly FilterGroups filterGroupsContext;

        public FilterGroupManager(string databaseConnectionString, string currentUser)
         : base(databaseConnectionString, currentUser)
        {
            // The base constructor has already run, so _databaseConnectionString and _currentUser
            // are populated here.
            filterGroupsContext = new FilterGroups(_databaseConnectionString, _currentUser);
        }
        #endregion

        #region Select Methods
        public List<FilterGroup> GetByLogViewId(int logViewId)
        {
            return filterGroupsContext.SelectByLogView(logViewId);
        }
        #endregion


    }
}
