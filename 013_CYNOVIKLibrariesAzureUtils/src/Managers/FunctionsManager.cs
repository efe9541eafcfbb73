/*
 * Provides a functions manager bound to one subscription and resource group through the shared
 * _BaseManager. GetRequest forwards a URL unchanged to the base class's Azure connection manager
 * and returns its ApiResponse.
 */
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using log4net;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Table.Protocol;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    public class FunctionsManager : _BaseManager, IFunctionsManager
    {
        /// <summary>
        /// All four values, including the connection manager passed by ref, go straight to the base
        /// constructor, and this class stores nothing itself.
        /// </summary>
        public FunctionsManager(ref IAzureConnectionManager azureConnectionManager,string subscriptionId, string resourceGroup, string subscriptionName) : base(ref azureConnectionManager,subscriptionId, resourceGroup, subscriptionName) { }

        /// <summary>
        /// The URL is neither checked nor rewritten here; errors and the shape of the response come
        /// from the connection manager.
        /// </summary>
        public ApiResponse GetRequest(string url)
        {
            return _azureConnectionManager.GetRequest(url);
        }

        public bool Disable(string functionName)
        {
            throw new NotImplementedException();
        }

        public bool Enable(string functionName)
        {
            throw new NotImplementedException();
        }

        List<object> IFunctionsManager.GetAll()
        {
            throw new NotImplementedException();
        }

        public object GetByName(string functionName)
        {
            throw new NotImplementedException();
        }
    }
}
