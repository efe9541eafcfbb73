/*
 * Reads the Service Bus namespaces of one resource group, their access policies and keys, and
 * their queues from the management service. Each call builds its address with NamespaceUrl, which
 * passes a provider path to the base ResourceUrl, then reads the answer with the base Get or Post;
 * both throw ApiResponseException when the request fails. Policy lists carry no keys, so a caller
 * first gets the policies and then passes each one to GetServiceBusPolicyKeyList, which writes the
 * keys into that same object.
 */
using CYNOVIK.Libraries.Azure.Utils.Constants;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Namespaces.ApiResult;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.Queues.ApiResult;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies;
using CYNOVIK.Libraries.Azure.Utils.Models.ServiceBus.ServiceBusPolicies.ApiResult;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    /// <summary>
    /// Service Bus namespaces of one resource group, their access policies and keys, and their
    /// queues.
    /// </summary>
    public class ServiceBusManager : _BaseManager
    {
        public ServiceBusManager(ref AzureConnectionManager azureConnectionManager, string subscriptionId, string resourceGroup, string subscriptionName) : base(ref azureConnectionManager, subscriptionId, resourceGroup, subscriptionName) { }

        /// <summary>
        /// Namespaces returned without properties are left out.
        /// </summary>
        public List<Namespace> GetAllNamespaces()
        {
            return Get<Namespaces_ApiResult>(NamespaceUrl(null, null)).ConvertToList(_subscriptionId, _subscriptionName, _resourceGroup).Where(n => n != null).ToList();
        }

        /// <summary>
        /// Policies returned without properties are left out; the keys may be missing, see
        /// GetServiceBusPolicyKeyList.
        /// </summary>
        public List<ServiceBusPolicy> GetServiceBusPolicies(string @namespace)
        {
            return Get<ServiceBusPolicies_ApiResult>(NamespaceUrl(@namespace, "AuthorizationRules")).ConvertToList(@namespace, _subscriptionId, _subscriptionName, _resourceGroup).Where(p => p != null).ToList();
        }

        /// <summary>
        /// Reads the policy's keys and fills them into the policy passed in, which is returned.
        /// </summary>
        public ServiceBusPolicy GetServiceBusPolicyKeyList(string @namespace, ServiceBusPolicy serviceBusPolicy)
        {
            // The policy name is escaped so that a space or slash in it stays inside one path
            // segment of the listKeys address.
            ServiceBusPolicyProperties_ApiResult keys = Post<ServiceBusPolicyProperties_ApiResult>(NamespaceUrl(@namespace, "AuthorizationRules/" + Uri.EscapeDataString(serviceBusPolicy.Name) + "/listKeys"));

            // When the answer has no keyName, the name already on the policy is kept.
            serviceBusPolicy.keyName = keys.keyName ?? serviceBusPolicy.keyName;
            serviceBusPolicy.primaryKey = keys.primaryKey;
            serviceBusPolicy.secondaryKey = keys.secondaryKey;
            // ConnectionStringFromPrimaryKey builds its endpoint from this namespace, so it must
            // be set before that property is read.
            serviceBusPolicy.@namespace = @namespace;
            return serviceBusPolicy;
        }

        public List<Queue> GetQueues(string @namespace)
        {
            return Get<Queues_ApiResult>(NamespaceUrl(@namespace, "queues")).ConvertToList(_subscriptionId, _subscriptionName, _resourceGroup);
        }

        private string NamespaceUrl(string @namespace, string path)
        {
            string providerPath = "Microsoft.ServiceBus/namespaces";
            // A null namespace addresses the namespace list itself, and path is then ignored. For
            // example, ("a b", "queues") gives Microsoft.ServiceBus/namespaces/a%20b/queues.
            if (@namespace != null)
            {
                providerPath += "/" + Uri.EscapeDataString(@namespace) + "/" + path;
            }
            return ResourceUrl(providerPath, AzureConstants.ServiceBusApiVersion);
        }
    }
}
