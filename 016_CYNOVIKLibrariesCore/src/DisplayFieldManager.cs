using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Read-only wrapper over DisplayFields without caching.
    /// </summary>
    public class DisplayFieldManager
    {
        private readonly DisplayFields displayFieldContext;

        public DisplayFieldManager(string connectionString, string domainUser)
        {
            displayFieldContext = new DisplayFields(connectionString, domainUser);
        }

        public DisplayField GetById(int displayFieldId)
        {
            return displayFieldContext.SelectById(displayFieldId);
        }

        /// <summary>
        /// Get the list of DisplayFields of a Log View.
        /// </summary>
        /// <param name="logviewId"></param>
        /// <returns></returns>
        public List<DisplayField> GetByMessageViewId(int logviewId)
        {
            return displayFieldContext.SelectForMessageView(logviewId);
        }

        /// <summary>
        /// Get the list of DisplayField used/Saved inside lv_AvailableDisplayFields table for a Log View.
        /// </summary>
        /// <param name="logviewId"></param>
        /// <returns></returns>
        public List<DisplayField> GetLogViewAvailableDisplayFields(int logviewId)
        {
            return displayFieldContext.SelectFieldsForLogView(logviewId);
        }

        /// <summary>
        /// Get the list of DisplayField used/Saved inside lv_AvailableDisplayFields table for a Log View and which is also IsGroupBy is true.
        /// </summary>
        /// <param name="logviewId"></param>
        /// <returns></returns>
        public List<DisplayField> GetLogViewGroupBy(int logviewId)
        {
            return displayFieldContext.SelectLogViewGroupBy(logviewId);
        }

        /// <summary>
        /// Get the list of DisplayFields of a Display Field Configuration.
        /// </summary>
        /// <param name="displayFieldConfigurationId"></param>
        /// <returns></returns>
        public List<DisplayField> GetByDisplayFieldConfigurationId(int displayFieldConfigurationId)
        {
            return displayFieldContext.SelectForDisplayFieldConfiguration(displayFieldConfigurationId);
        }

        /// <summary>
        /// The first SelectAll argument is true here, which includes deleted fields. The Active
        /// variants pass false.
        /// </summary>
        public List<DisplayField> GetAll(int numberOfItems, int page, string filter, List<DisplayFieldType> displayFieldTypes, string orderBy)
        {
            return displayFieldContext.SelectAll(true, numberOfItems, page, filter, displayFieldTypes, orderBy);
        }

        public List<DisplayField> GetAllActive(int numberOfItems, int page, string filter, List<DisplayFieldType> displayFieldTypes, string orderBy)
        {
            return displayFieldContext.SelectAll(false, numberOfItems, page, filter, displayFieldTypes, orderBy);
        }

        public int CountAll(string filter, List<DisplayFieldType> displayFieldTypes)
        {
            // Pass the same filter and types given to GetAll so the page count matches the listed
            // rows.
            return displayFieldContext.CountAll(true, filter, displayFieldTypes);
        }

        public int CountAllActive(string filter, List<DisplayFieldType> displayFieldTypes)
        {
            return displayFieldContext.CountAll(false, filter, displayFieldTypes);
        }
    }
}
