/*
 * Forwards display field configuration reads and writes to a DisplayFieldConfigurations context
 * that is built once from the connection string and user. Save picks update or insert from whether
 * the configuration has an id. Restore and IsNameAvailable combine lookups with that rule: Restore
 * reloads a configuration, clears its deleted flag and saves it, and IsNameAvailable checks the
 * name lookup for a null result.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    public class DisplayFieldConfigurationManager
    {
        /// <summary>
        /// This single context serves every call on this instance, so all operations share one
        /// connection string and user.
        /// </summary>
        private readonly DisplayFieldConfigurations displayFieldConfigurationContext;

        public DisplayFieldConfigurationManager(string connectionString, string domainUser)
        {
            displayFieldConfigurationContext = new DisplayFieldConfigurations(connectionString, domainUser);
        }

        public DisplayFieldConfiguration GetById(int displayFieldConfigurationId)
        {
            return displayFieldConfigurationContext.SelectById(displayFieldConfigurationId);
        }

        public List<DisplayFieldConfiguration> GetAll(int numberOfItems, int page, string filter, DisplayFieldViewType viewType, string orderBy)
        {
            // GetAll passes true and GetAllActive passes false as the first SelectAll argument.
            // That flag is the only difference between them. The Count pair below follows the same
            // pattern.
            return displayFieldConfigurationContext.SelectAll(true, numberOfItems, page, filter, viewType, orderBy);
        }

        public List<DisplayFieldConfiguration> GetAllActive(int numberOfItems, int page, string filter, DisplayFieldViewType viewType, string orderBy)
        {
            return displayFieldConfigurationContext.SelectAll(false, numberOfItems, page, filter, viewType, orderBy);
        }

        public int CountAll(string filter, DisplayFieldViewType viewType)
        {
            return displayFieldConfigurationContext.CountAll(true, filter, viewType);
        }

        public int CountAllActive(string filter, DisplayFieldViewType viewType)
        {
            return displayFieldConfigurationContext.CountAll(false, filter, viewType);
        }

        public DisplayFieldConfiguration Save(DisplayFieldConfiguration displayFieldConfiguration, Guid? correlationId)
        {
            // A configuration with a DisplayFieldConfigurationId is treated as existing and
            // updated; without one it is inserted, and the context's returned object is handed
            // back.
            if (displayFieldConfiguration.DisplayFieldConfigurationId.HasValue)
            {
                return displayFieldConfigurationContext.Update(displayFieldConfiguration, correlationId);
            }
            else
            {
                return displayFieldConfigurationContext.Insert(displayFieldConfiguration, correlationId);
            }
        }

        /// <summary>
        /// Get a Display Configuration by name
        /// </summary>
        /// <param name="name">Name of the Display Configuration</param>
        /// <returns>Display Configuration Object</returns>
        public DisplayFieldConfiguration GetByName(string name)
        {
            return displayFieldConfigurationContext.GetByName(name);
        }

        public DisplayFieldConfiguration Restore(int displayFieldConfigurationId, Guid? correlationId)
        {
            // Returns null when the id is not found. Otherwise IsDeleted is cleared and the item
            // goes through Save, which updates it if the loaded object carries its id.
            DisplayFieldConfiguration dof = GetById(displayFieldConfigurationId);
            if (dof != null)
            {
                dof.IsDeleted = false;
                return Save(dof, correlationId);
            }
            return null;

        }

        public void Delete(DisplayFieldConfiguration displayFieldConfiguration, Guid? correlationId)
        {
            displayFieldConfigurationContext.Delete(displayFieldConfiguration, correlationId);
        }

        /// <summary>
        /// Get the Display Configuration for a given View Id
        /// </summary>
        /// <param name="logViewId"></param>
        /// <returns></returns>
        public DisplayFieldConfiguration GetByMessageViewId(int logViewId)
        {
            return displayFieldConfigurationContext.SelectForMessageView(logViewId);
        }

        public bool IsNameAvailable(string name)
        {
            // A name is available only when GetByName finds nothing. Any existing configuration
            // with that name makes this return false.
            DisplayFieldConfiguration findDisplayFieldConfiguration = displayFieldConfigurationContext.GetByName(name);
            if (findDisplayFieldConfiguration == null)
                return true;

            return false;
        }
    }
}
