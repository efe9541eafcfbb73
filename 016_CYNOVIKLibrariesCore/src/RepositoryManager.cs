using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    /// <summary>
    /// Repository lookups by id or name, with no caching.
    /// </summary>
    public class RepositoryManager
    {
        private readonly Repositories repositoryContext;

        public RepositoryManager(string connectionString, string domainUser)
        {
            repositoryContext = new Repositories(connectionString, domainUser);
        }

        /// <summary>
        /// Get a repository by its Id.
        /// </summary>
        /// <param name="repositoryId">Accepts a id value</param>
        /// <returns>Object that represents an item from IM_Config.Repositories table</returns>
        public Repository GetById(int repositoryId)
        {
            return repositoryContext.SelectById(repositoryId);
        }

        /// <summary>
        /// Get a repository by its name.
        /// </summary>
        /// <param name="name">Accepts a name value</param>
        /// <returns>Object that represents an item from IM_Config.Repositories table</returns>
        public Repository GetByName(string name)
        {
            return repositoryContext.SelectByName(name);
        }

    }
}
