/*
 * Sets a resource's status code to a new value only when that value ranks higher, so the status
 * can only rise.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using Resource = CYNOVIK.Libraries.Contracts.DataContracts.Resource;

namespace CYNOVIK.MonitorAgent.SQL.Extensions
{
    public static class ResourceStatusCodeExtensions
    {
        public static Resource RaiseStatusCode(this Resource resourceStatusCode, ResourceStatusCode newResourceStatusCode)
        {
            // Compares the enum values by number; an equal or lower code leaves the resource
            // unchanged, and the same instance is returned for chaining.
            if (resourceStatusCode.StatusCode < newResourceStatusCode)
            {
                resourceStatusCode.StatusCode = newResourceStatusCode;
            }

            return resourceStatusCode;
        }
    }
}
