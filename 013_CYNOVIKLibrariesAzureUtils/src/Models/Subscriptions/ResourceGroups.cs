/*
 * Wrapper whose value list carries the resource groups of one response.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions
{

    class ResourceGroups
    {
        public List<ResourceGroup> value { get; set; }
    }
}
