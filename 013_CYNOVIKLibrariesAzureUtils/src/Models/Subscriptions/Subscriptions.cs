/*
 * Wrapper whose value list carries the subscriptions of one response; it adds no paging or
 * conversion.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/azure/dn790541.aspx
    /// </summary>
    class Subscriptions
    {
        public List<Subscription> value { get; set; }
    }
}
