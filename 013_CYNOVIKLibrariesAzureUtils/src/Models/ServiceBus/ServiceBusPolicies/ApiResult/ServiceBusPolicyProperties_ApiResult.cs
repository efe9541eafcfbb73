/*
 * Properties block of one policy result, holding claim data, the key name, the primary and
 * secondary keys, creation and modification times as raw strings, and the list of granted rights.
 */
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies.ApiResult
{
    public class ServiceBusPolicyProperties_ApiResult
    {
        public string claimType { get; set; }
        public string claimValue { get; set; }
        public string createdTime { get; set; }
        public string keyName { get; set; }
        public string modifiedTime { get; set; }
        public string primaryKey { get; set; }
        public string secondaryKey { get; set; }
        public List<string> rights { get; set; }
    }
}
