using System;
using System.Linq;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Core.Interfaces;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The custom field type manager
    /// </summary>
    public class CustomFieldTypeManager
    {
        #region Contexts

        /// <summary>
        /// Unlike the other managers, no correlation id is used on saves here, so changes to field
        /// types are not grouped into any log point correlation.
        /// </summary>
        private readonly CustomFieldTypes customFieldTypeContext;

        #endregion

        #region Core methods

        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">the ids server replacement user</param>
        public CustomFieldTypeManager(string connectionString, string domainUser)
        {
            this.customFieldTypeContext = new CustomFieldTypes(connectionString, domainUser);
        }

        #endregion

        #region Get

        /// <summary>
        /// Gets all the custom types.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <returns>List of custom types</returns>
        public IList<CustomFieldType> GetAll(int numberOfItems, int page, string filter = "")
        {
            // The flag means "include deleted": true here lists deleted types as well, and
            // GetAllActive passes false.
            return this.customFieldTypeContext.SelectAll(true, numberOfItems, page, filter).ToList();
        }

        /// <summary>
        /// Gets all the active custom types.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <returns>List of custom types</returns>
        public IList<CustomFieldType> GetAllActive(int numberOfItems, int page, string filter = "")
        {
            return this.customFieldTypeContext.SelectAll(false, numberOfItems, page, filter).ToList();
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <returns>The count of custom types</returns>
        public int CountAll(string filter = "")
        {
            return this.customFieldTypeContext.CountAll(true, filter);
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <returns>The count of custom types</returns>
        public int CountAllActive(string filter = "")
        {
            return this.customFieldTypeContext.CountAll(false, filter);
        }

        /// <summary>
        /// Gets a custom type with a specific id.
        /// </summary>
        /// <param name="customFieldTypeId">The id of the requested object</param>
        /// <returns>A custom type</returns>
        [Obsolete("Use GetById")]
        public CustomFieldType GetByKey(int customFieldTypeId)
        {
            return GetById(customFieldTypeId);
        }

        /// <summary>
        /// Gets a custom type with a specific id.
        /// </summary>
        /// <param name="customFieldTypeId">The id of the requested object</param>
        /// <returns>A custom type</returns>
        public CustomFieldType GetById(int customFieldTypeId)
        {
            return this.customFieldTypeContext.SelectById(customFieldTypeId);
        }

        /// <summary>
        /// Gets a custom type with a specific name.
        /// </summary>
        /// <param name="name">The name of the custom type</param>
        /// <returns>The custom type</returns>
        public CustomFieldType GetByName(string name)
        {
            return this.customFieldTypeContext.SelectByName(name);
        }

        /// <summary>
        /// Gets a custom field based on its plugin GUID.
        /// </summary>
        /// <param name="pluginGUID">The plugin GUID</param>
        /// <returns>The custom field</returns>
        public CustomFieldType GetCustomFieldByPluginGUID(Guid pluginGUID)
        {
            // Looks the type up by its plugin GUID instead of its database id. It may return null
            // when no type matches, as the other lookups here might.
            return this.customFieldTypeContext.SelectByPluginGUID(pluginGUID);
        }
        #endregion

        #region Save

        /// <summary>
        /// Save the custom field.
        /// </summary>
        /// <param name="customField">The custom field to save</param>
        /// <returns>The saved custom field</returns>
        public CustomFieldType Save(CustomFieldType customField)
        {
            // The id alone decides between update and insert; a type with no id is always inserted
            // as new.
            if (customField.CustomFieldTypeId.HasValue)
            {
                return this.customFieldTypeContext.Update(customField);
            }
            else
            {
                return this.customFieldTypeContext.Insert(customField);
            }
        }

        #endregion

        #region Delete

        /// <summary>
        /// Delete the custom field.
        /// </summary>
        /// <param name="customField">The custom field to delete</param>
        public void Delete(CustomFieldType customField)
        {
            this.customFieldTypeContext.Delete(customField);
        }

        /// <summary>
        /// Restore the custom field.
        /// </summary>
        /// <param name="key">The id of the custom field to restore</param>
        /// <returns>The restored custom field</returns>
        public CustomFieldType Restore(int key)
        {
            // Restore reads the type, clears IsDeleted and saves it back through Save, so it
            // always goes down the update path. A missing id gives a null reference at the next
            // line.
            var customField = GetById(key);
            customField.IsDeleted = false;
            return Save(customField);
        }
        #endregion
    }
}
