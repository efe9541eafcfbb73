using System;
using System.Linq;
using System.Collections.Generic;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// The custom meta data manager.
    /// </summary>
    public class CustomMetaDataManager
    {
        #region Contexts
        /// <summary>
        /// Custom values files are stored compressed. Every read on this manager decompresses
        /// them.
        /// </summary>
        private readonly CustomMetaDatas customMetaDataContext;
        #endregion

        #region Core methods
        /// <summary>
        /// Manager constructor.
        /// </summary>
        /// <param name="connectionString">The connection string to the database</param>
        /// <param name="domainUser">the ids server replacement user</param>
        public CustomMetaDataManager(string connectionString, string domainUser)
        {
            this.customMetaDataContext = new CustomMetaDatas(connectionString, domainUser);
        }
        #endregion

        #region Get

        /// <summary>
        /// Gets all the custom meta datas.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="customMetaDataTypeId">The custom meta data type id</param>
        /// <param name="orderBy">The columns and ordering to sort by</param>
        /// <returns>List of custom meta datas</returns>
        public IList<CustomMetaData> GetAll(int numberOfItems, int page, string filter = "", CustomMetaDataType? customMetaDataTypeId = null, string orderBy = "")
        {
            // The decompression runs on the page that comes back from the data context, so its
            // cost grows with numberOfItems and not with the table size.
            return this.DecompressCustomMetaDatas(this.customMetaDataContext.SelectAll(true, numberOfItems, page, filter, customMetaDataTypeId, orderBy));
        }

        /// <summary>
        /// Gets all the active custom meta datas.
        /// </summary>
        /// <param name="numberOfItems">The requested number of items. No value will give the entire list.</param>
        /// <param name="page">The requested page</param>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="customMetaDataTypeId">The custom meta data type id</param>
        /// <param name="orderBy">The columns and ordering to sort by</param>
        /// <returns>List of custom meta datas</returns>
        public IList<CustomMetaData> GetAllActive(int numberOfItems, int page, string filter = "", CustomMetaDataType? customMetaDataTypeId = null, string orderBy = "")
        {
            return this.DecompressCustomMetaDatas(this.customMetaDataContext.SelectAll(false, numberOfItems, page, filter, customMetaDataTypeId, orderBy));
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="customMetaDataTypeId">The custom meta data type id</param>
        /// <returns>The count of custom meta datas</returns>
        public int CountAll(string filter = "", CustomMetaDataType? customMetaDataTypeId = null)
        {
            return this.customMetaDataContext.CountAll(true, filter, customMetaDataTypeId);
        }

        /// <summary>
        /// Counts the total requests in the database with an optional filter.
        /// </summary>
        /// <param name="filter">A value to filter the names by</param>
        /// <param name="customMetaDataTypeId">The custom meta data type id</param>
        /// <returns>The count of custom meta datas</returns>
        public int CountAllActive(string filter = "", CustomMetaDataType? customMetaDataTypeId = null)
        {
            return this.customMetaDataContext.CountAll(false, filter, customMetaDataTypeId);
        }


        /// <summary>
        /// Gets a customMetaData with a specific id.
        /// </summary>
        /// <param name="customMetaDataId">The id of the requested object</param>
        /// <returns>A customMetaData</returns>
        [Obsolete("Use GetById")]
        public CustomMetaData GetByKey(int customMetaDataId)
        {
            return GetById(customMetaDataId);
        }

        /// <summary>
        /// Gets a customMetaData with a specific id.
        /// </summary>
        /// <param name="customMetaDataId">The id of the requested object</param>
        /// <returns>A customMetaData</returns>
        public CustomMetaData GetById(int customMetaDataId)
        {
            // The custom values file is decompressed before it is returned, as on the list reads.
            var customMetaData = this.customMetaDataContext.SelectById(customMetaDataId);
            return customMetaData != null ? customMetaData.DecompressCustomValuesFile() : null;
        }

        /// <summary>
        /// Gets a customMetaData with a specific name.
        /// </summary>
        /// <param name="name">The name of the customMetaData</param>
        /// <returns>The customMetaData</returns>
        public CustomMetaData GetByName(string name)
        {
            return this.customMetaDataContext.SelectByName(name).DecompressCustomValuesFile();
        }
        #endregion

        #region Save

        /// <summary>
        /// Insert or update the custom meta data.
        /// </summary>
        /// <param name="customMetaData">The custom meta data to save</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        /// <returns>The saved custom meta data</returns>
        public CustomMetaData Save(CustomMetaData customMetaData, Guid correlationId)
        {
            // Compresses before the write and decompresses the returned object, so callers always
            // hand over and get back an uncompressed file whether it was an insert or an update.
            return customMetaData.CustomMetaDataId.HasValue
                ? this.customMetaDataContext.Update(customMetaData.CompressCustomValuesFile(), correlationId).DecompressCustomValuesFile()
                : this.customMetaDataContext.Insert(customMetaData.CompressCustomValuesFile(), correlationId).DecompressCustomValuesFile();
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific repository type ids.
        /// </summary>
        /// <param name="repositoryTypes">The repository types</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasForRepositoryTypes(CustomMetaDataRepositoryTypes repositoryTypes)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectCustomMetaDatasForRepositoryTypes(repositoryTypes));
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific contract id.
        /// </summary>
        /// <param name="id">The contract id</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasByContractId(int id)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectByContractId(id));
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific endpoint id.
        /// </summary>
        /// <param name="id">The endpoint id</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasByEndPointId(int id)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectByEndPointId(id));
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific message type id.
        /// </summary>
        /// <param name="id">The message type id</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasByMessageTypeId(int id)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectByMessageTypeId(id));
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific system id.
        /// </summary>
        /// <param name="id">The system id</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasBySystemId(int id)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectBySystemId(id));
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific service id.
        /// </summary>
        /// <param name="id">The service id</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasByServiceId(int id)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectByServiceId(id));
        }

        /// <summary>
        /// Gets all the custom meta datas associated to a specific integration id.
        /// </summary>
        /// <param name="id">The integration id</param>
        /// <returns>List of custom meta datas</returns>
        public List<CustomMetaData> GetCustomMetaDatasByIntegrationId(int id)
        {
            return DecompressCustomMetaDatas(this.customMetaDataContext.SelectByIntegrationId(id));
        }
        #endregion

        #region Delete

        /// <summary>
        /// Delete the custom meta data. And all custom fields and custom values bind on this custom meta data. It will delete it into cascade.
        /// </summary>
        /// <param name="customMetaData">The custom meta data to delete</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        public void Delete(CustomMetaData customMetaData, Guid correlationId)
        {
            // The correlationId parameter is accepted but never passed on, so this delete is not
            // tied to the caller's log point correlation. The same applies to Restore.
            this.customMetaDataContext.Delete(customMetaData);
        }

        /// <summary>
        /// Restores the custom meta data. And all custom fields and custom values bind on this custom meta data. It will restore it into cascade.
        /// </summary>
        /// <param name="customMetaData">The custom meta data to restore</param>
        /// <param name="correlationId">The log points correlation identifier</param>
        public void Restore(CustomMetaData customMetaData, Guid correlationId)
        {
            this.customMetaDataContext.Restore(customMetaData);
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Decompress custom values file after selecting it from the database and before passing it to the view.
        /// </summary>
        /// <param name="customMetaDatas">The custom meta data to decompress the custom values files on,
        /// it will get decompress if stored compress on the custom values file property</param>
        private List<CustomMetaData> DecompressCustomMetaDatas(List<CustomMetaData> customMetaDatas)
        {
            // Null and empty lists are returned unchanged, so callers still have to check for
            // null.
            if (customMetaDatas != null && customMetaDatas.Count > 0)
            {
                // Decompresses each item in place; the same list instance is returned, now holding
                // the decompressed files.
                customMetaDatas.ForEach(cf => cf.DecompressCustomValuesFile());
            }

            return customMetaDatas;
        }

        /// <summary>
        /// Verifies if a customMetaData name is already being used by someone.
        /// </summary>
        /// <param name="customMetaDataName">The customMetaData name to validate</param>
        /// <returns>True if the customMetaData name is available, otherwise false</returns>
        public bool IsNameAvailable(string customMetaDataName)
        {
            if (this.customMetaDataContext.SelectByName(customMetaDataName) == null)
            {
                return true;
            }

            return false;
        }

        #endregion
    }
}
