using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils;
using System.Collections.Generic;
using System.IO;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The custom value manager.
    /// </summary>
    public class CustomValueManager
    {
        #region Contexts

        /// <summary>
        /// Value files are stored GZip-compressed. Only some reads decompress them, so check each
        /// method's return before using the file contents.
        /// </summary>
        private readonly CustomValues customValueContext;

        #endregion

        #region Core methods

        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">The ids server replacement user</param>
        public CustomValueManager(string connectionString, string domainUser)
        {
            this.customValueContext = new CustomValues(connectionString, domainUser);
        }

        #endregion

        #region Gets

        /// <summary>
        /// Gets a custom value by its id.
        /// </summary>
        /// <param name="customValueId">The custom value id</param>
        /// <returns>The custom value found</returns>
        public CustomValue GetCustomValueById(int customValueId)
        {
            // Calls DecompressFile on the selected value and casts the result back with 'as', so
            // the method returns null if that result is not a CustomValue.
            return this.customValueContext.Select(customValueId).DecompressFile() as CustomValue;
        }

        /// <summary>
        /// Gets the file stored in a custom value as a stream.
        /// </summary>
        /// <param name="customValueId">The id of the custom value to get the file from</param>
        /// <returns>The file as stream</returns>
        public StreamReader GetFileStream(int customValueId)
        {
            byte[] fileAsGZip = this.customValueContext.SelectFile(customValueId);
            // A value with no stored file gives null instead of an empty reader.
            if (fileAsGZip == null)
            {
                return null;
            }
            // Decompresses the whole file into memory before wrapping it in a reader.
            // Encoding.Default is the machine's ANSI code page, so the text only reads correctly
            // if it was written with that same code page.
            return new StreamReader(new MemoryStream(GZipCompressor.Decompress(fileAsGZip)), System.Text.Encoding.Default);
        }

        /// <summary>
        /// Count all the custom values based on the custom field id
        /// </summary>
        /// <param name="customFieldId">The id of the custom field the values are bound on</param>
        /// <returns>Count the total value count</returns>
        public int CountByCustomFieldId(int customFieldId)
        {
            return this.customValueContext.CountByCustomFieldId(customFieldId);
        }

        /// <summary>
        /// Count the total custom values based on the custom field id a specific filter and include deleted option.
        /// </summary>
        /// <param name="customFieldId">The id of the custom field the values are bound on</param>
        /// <param name="includeDeleted">Should deleted ones be included in the result</param>
        /// <param name="filter">Filter the results on a string value</param>
        /// <returns>The total count of custom values based on filter and include deleted</returns>
        public int CountByCustomFieldId(int customFieldId, bool includeDeleted, string filter)
        {
            return this.customValueContext.CountByCustomFieldId(customFieldId, includeDeleted, filter);
        }

        /// <summary>
        /// Get all custom values based on the custom field id
        /// </summary>
        /// <param name="customFieldId">The id of the custom field the values are bound on</param>
        /// <returns>The list of custom values found</returns>
        public List<CustomValue> GetByCustomFieldId(int customFieldId)
        {
            return this.DecompressCustomValues(this.customValueContext.SelectByCustomFieldId(customFieldId));
        }

        /// <summary>
        /// Get all custom values based on the custom field id and support pagination.
        /// </summary>
        /// <param name="customFieldId">The id of the custom field the values are bound on</param>
        /// <param name="numberOfItems">The number of objects we want to receive</param>
        /// <param name="page">which page we want to receive</param>
        /// <param name="includeDeleted">Should deleted ones be included in the result</param>
        /// <param name="filter">Filter the results on a string value</param>
        /// <param name="basicModel">True if the object return only requires minimum fields to populate the list, false otherwise</param>
        /// <returns>The list of custom values found</returns>
        public List<CustomValue> GetByCustomFieldId(int customFieldId, int numberOfItems, int page, bool includeDeleted = false, string filter = "", bool basicModel = false)
        {
            return this.DecompressCustomValues(this.customValueContext.SelectByCustomFieldId(customFieldId, numberOfItems, page, includeDeleted, filter, basicModel));
        }

        /// <summary>
        /// Count all the custom values based on the custom meta data id
        /// </summary>
        /// <param name="customMetaDataId">The id of the custom meta data the values are bound on</param>
        /// <returns>Count the total value count</returns>
        public int CountByCustomMetaDataId(int customMetaDataId)
        {
            return this.customValueContext.CountByCustomMetaDataId(customMetaDataId);
        }

        /// <summary>
        /// Count the total custom values based on the custom meta data id a specific filter and include deleted option.
        /// </summary>
        /// <param name="customMetaDataId">The id of the custom meta data the values are bound on</param>
        /// <param name="includeDeleted">Should deleted ones be included in the result</param>
        /// <param name="filter">Filter the results on a string value</param>
        /// <returns>The total count of custom values based on filter and include deleted</returns>
        public int CountByCustomMetaDataId(int customMetaDataId, bool includeDeleted, string filter)
        {
            return this.customValueContext.CountByCustomMetaDataId(customMetaDataId, includeDeleted, filter);
        }

        /// <summary>
        /// Get all custom values based on the custom meta data id
        /// </summary>
        /// <param name="customMetaDataId">The id of the custom meta data the values are bound on</param>
        /// <returns>The list of custom values found</returns>
        public List<CustomValue> GetByCustomMetaDataId(int customMetaDataId)
        {
            // Like GetByCustomFieldId, files here are decompressed before reaching the caller.
            return this.DecompressCustomValues(this.customValueContext.SelectByCustomMetaDataId(customMetaDataId));
        }

        /// <summary>
        /// Get all custom values based on the custom meta data id and support pagination.
        /// </summary>
        /// <param name="customMetaDataId">The id of the custom meta data the values are bound on</param>
        /// <param name="numberOfItems">The number of objects we want to receive</param>
        /// <param name="page">which page we want to receive</param>
        /// <param name="includeDeleted">Should deleted ones be included in the result</param>
        /// <param name="filter">Filter the results on a string value</param>
        /// <param name="basicModel">True if the object return only requires minimum fields to populate the list, false otherwise</param>
        /// <returns>The list of custom values found</returns>
        public List<CustomValue> GetByCustomMetaDataId(int customMetaDataId, int numberOfItems, int page, bool includeDeleted = false, string filter = "", bool basicModel = false)
        {
            return this.DecompressCustomValues(this.customValueContext.SelectByCustomMetaDataId(customMetaDataId, numberOfItems, page, includeDeleted, filter, basicModel));
        }

        /// <summary>
        /// Get the table of a custom meta data, if the custom meta data type is not a table,
        /// it'll return null.
        /// </summary>
        /// <param name="customMetaDataId">The custom meta data id that belongs to a custom meta data that has the type CustomMetaDataType.Table</param>
        /// <returns>The table for the given custom meta data</returns>
        public List<CustomValue> GetDefaultTableValueByCustomMetaDataId(int customMetaDataId)
        {
            // The summary says this returns null when the custom meta data is not a table type, so
            // callers must handle null as well as an empty list.
            return this.customValueContext.SelectDefaultTableValueByCustomMetaDataId(customMetaDataId);
        }

        /// <summary>
        /// Decompress custom values file after selecting it from the database and before passing it to the view.
        /// </summary>
        /// <param name="customValues">The custom values to decompress the custom values file on,
        /// it will get decompress if stored compress on the custom values file property</param>
        private List<CustomValue> DecompressCustomValues(List<CustomValue> customValues)
        {
            // Null and empty lists are returned unchanged.
            if (customValues != null && customValues.Count > 0)
            {
                customValues.ForEach(cf => cf.DecompressFile());
            }

            return customValues;
        }
        #endregion
    }
}
