/*
 * Raises a resource's status code only upward, so it ends holding the highest value it was
 * offered.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.SQL.Extensions
{
    public static class ResourceStatusCodeExtentions
    {
        public static Resource RaisStatusCode(this Resource resourceStatusCode, ResourceStatusCode newResourceStatusCode)
        {
            // Enum values compare by their numbers; an equal or lower code leaves the resource
            // unchanged, and the same instance is returned for chaining.
            if (resourceStatusCode.StatusCode < newResourceStatusCode)
                resourceStatusCode.StatusCode = newResourceStatusCode;
            return resourceStatusCode;
        }
    }
}
