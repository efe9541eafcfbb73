/*
 * Defines the repository parameter key names and a manager over the RepositoryParameters data
 * context. GetByKey reads through the cache inherited from BaseManager, and each entry expires one
 * minute after it is added. Save and Delete do not remove the cached entry, so GetByKey can return
 * the previous value until that entry expires.
 */
using System;
using LazyCache;
using System.Collections.Generic;
using System.Data.SqlClient;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// These are the key strings that callers pass to GetByKey.
    /// </summary>
    public static class RepositoryParameterKeys
    {
        public static readonly string AutomappingOperationsOnIntegrations = "AutomappingOperationsOnIntegrations";
        public static readonly string AutomappingOperationsOnServices = "AutomappingOperationsOnServices";
        public static readonly string AutomappingOperationsOnContracts = "AutomappingOperationsOnContracts";
        public static readonly string AutomappingOperationsOnSystems = "AutomappingOperationsOnSystems";
        public static readonly string RepositoryTypesOrder = "RepositoryTypesOrder";
    }
    public class RepositoryParameterManager : BaseManager
    {
        private readonly RepositoryParameters repositoryParametersContext;

        public RepositoryParameterManager(string connectionString, string domainUser) : base(connectionString, domainUser)
        {
            this.repositoryParametersContext = new RepositoryParameters(connectionString, domainUser);
        }
        /// <summary>
        /// Returns all repository parameters.
        /// </summary>
        public IList<RepositoryParameter> GetAll()
        {
            return repositoryParametersContext.SelectAll();
        }

        public RepositoryParameter GetById(int id)
        {
            return repositoryParametersContext.SelectById(id);
        }
        /// <summary>
        /// Returns the RepositoryParameter by key.
        /// </summary>
        public RepositoryParameter GetByKey(string key)
        {
            RepositoryParameter result = null;
            try
            {
                // Each key gets its own cache entry, named with the "RepositoryParameterManager_"
                // prefix. SelectByKey runs only when no unexpired entry exists, and the one-minute
                // expiry is absolute from the moment the entry is added.
                result = _cache.GetOrAdd<RepositoryParameter>($"RepositoryParameterManager_{key}", () => repositoryParametersContext.SelectByKey(key), DateTimeOffset.Now.AddMinutes(1));
            }
            catch (SqlException exception)
            {
                // A SqlException keeps its type for callers, while any other failure is wrapped in
                // an Exception whose message names the key.
                throw exception;
            }
            catch (Exception ex)
            {
                throw new Exception($"An exception was raised retrieving the key='{key}' from the cache.", ex);
            }
            return result;
        }
        
        /// <summary>
        /// A parameter with no RepositoryParameterId is inserted; otherwise it is updated.
        /// </summary>
        public RepositoryParameter Save(RepositoryParameter repositoryParameter, Guid correlationId)
        {
            if (repositoryParameter.RepositoryParameterId.HasValue)
            {
                return repositoryParametersContext.Update(repositoryParameter, correlationId);
            }
            else
            {
                return repositoryParametersContext.Insert(repositoryParameter, correlationId);
            }
        }

        public void Delete(RepositoryParameter repositoryParameter)
        {
            repositoryParametersContext.Delete(repositoryParameter);
        }
    }
}
