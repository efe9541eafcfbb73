/*
 * Reads a resource dynamic value by id through a ResourceDynamicValues context built from the
 * connection string and user.
 */
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;

namespace CYNOVIK.Libraries.Core
{
    public class ResourceDynamicValueManager
    {
        private readonly ResourceDynamicValues resourceDynamicValueContext;

        public ResourceDynamicValueManager(string connectionString, string domainUser)
        {
            resourceDynamicValueContext = new ResourceDynamicValues(connectionString, domainUser);
        }

        public ResourceDynamicValue GetById(int resourceDynamicValueId)
        {
            // The id goes to SelectById unchanged, and its result is returned as is.
            return resourceDynamicValueContext.SelectById(resourceDynamicValueId);
        }
    }
}
