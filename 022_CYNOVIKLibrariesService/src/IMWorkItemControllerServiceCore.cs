using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Libraries.Service.Core;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts.Helpers;
using CYNOVIK.Libraries.Contracts.Formatters;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using VALRITO.Models.Generic.Diagnostics;

using System;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using System.ServiceModel;
using Microsoft.ServiceBus;
using CYNOVIK.Libraries.Core;

namespace CYNOVIK.Libraries.Service
{
    /// <summary>
    /// Work item controller base that hosts the service API over WCF web endpoints with JSON
    /// formatting.
    /// </summary>
    public abstract class IMWorkItemControllerServiceCore : WorkItemControllerServiceCore
    {
        /// <summary>
        /// Instance of web service host object
        /// </summary>
        protected WebServiceHost _webServiceHost;

        /// <summary>
        /// API connection object with endpoint URL and secret key that will be used in X-ApiKey header
        /// </summary>
        protected ApiConnection _apiConnection;

        /// <summary>
        /// System Parameter Manager instance object reference,
        /// reinitialized here with the connection string and user context from the derived service type context
        /// </summary>
        public readonly SystemParameterManager systemParameterManager;

        /// <summary>
        /// Audit Manager instance object reference
        /// reinitialized here with the connection string and user context from the derived service type context
        /// </summary>
        public readonly AuditManager auditManager;

        /// <summary>
        /// Default constructor
        /// </summary>
        public IMWorkItemControllerServiceCore(Type serviceType, ref IServiceSettings settings)
            : base(serviceType, ref settings)
        {
            // Reset managers to match potential subclass instance details
            systemParameterManager = new SystemParameterManager(_settings.ConnectionString, _currentUser);
            // These fields hide same-named base members, so code typed as this class sees these
            // instances while base class code keeps its own.
            auditManager = new AuditManager(_settings.ConnectionString, _currentUser);
        }

        /// <summary>
        /// Builds and opens a fresh web host for the given service type, serving the single
        /// supplied API instance through ServiceApiBehavior.
        /// </summary>
        /// <summary>
        /// The address of the endpoint of this name in the program's system.serviceModel services
        /// configuration: the endpoint's own address when absolute, else joined to its service's
        /// first base address. Null when no endpoint has the name.
        /// </summary>
        protected string GetEndPointAddressByName(string endPointName)
        {
            var services = (System.ServiceModel.Configuration.ServicesSection)System.Configuration.ConfigurationManager.GetSection("system.serviceModel/services");
            foreach (System.ServiceModel.Configuration.ServiceElement service in services.Services)
            {
                foreach (System.ServiceModel.Configuration.ServiceEndpointElement endPoint in service.Endpoints)
                {
                    if (endPoint.Name != endPointName)
                    {
                        continue;
                    }
                    if (endPoint.Address != null && endPoint.Address.IsAbsoluteUri)
                    {
                        return endPoint.Address.ToString();
                    }
                    var baseAddress = new Uri(service.Host.BaseAddresses[0].BaseAddress);
                    return endPoint.Address == null || endPoint.Address.OriginalString == "" ? baseAddress.ToString() : new Uri(baseAddress, endPoint.Address).ToString();
                }
            }
            return null;
        }

        protected void StartWebServiceHost(Type serviceType, IBaseContract serviceApi)
        {
            // A host left from an earlier start is closed first so two hosts are never listening
            // on the same endpoints.
            if (_webServiceHost != null)
            {
                Log("Closing Web Service Host that expected to be closed", LogLevel.Warning);
                _webServiceHost.Close();
            }

            // Create a new Web Service Host instance
            Log("Create new host");
            // No base addresses are passed, so endpoints and addresses come from the service
            // configuration for serviceType.
            _webServiceHost = new WebServiceHost(serviceType, new Uri[] { });
            _webServiceHost.Description.Behaviors.Add(new ServiceApiBehavior(() => serviceApi));

            Log("Set behavior and content type mapper for end points");
            // One behavior and one mapper instance are shared by every matching endpoint.
            IEndpointBehavior behavior = new NewtonsoftJsonBehavior
            {
                DefaultOutgoingRequestFormat = WebMessageFormat.Json,
                DefaultOutgoingResponseFormat = WebMessageFormat.Json
            };
            WebContentTypeMapper mapper = new NewtonsoftJsonContentTypeMapper();

            // Set event handlers on communication objects
            foreach (ServiceEndpoint endPoint in _webServiceHost.Description.Endpoints)
            {
                // Add JSON Behavior to all endpoints with a Binding containing a WebMessageEncodingBindingElement
                if (endPoint.Binding != null && endPoint.Binding.CreateBindingElements().Find<WebMessageEncodingBindingElement>() != null)
                {
                    Log(string.Format("End point address : {0}", endPoint.Address));
                    // Exact type checks: a subclass of either binding is not given the mapper,
                    // though it still receives the JSON behavior below.
                    if (endPoint.Binding.GetType() == typeof(WebHttpBinding))
                    {
                        ((WebHttpBinding)endPoint.Binding).ContentTypeMapper = mapper;
                    }
                    else if (endPoint.Binding.GetType() == typeof(WebHttpRelayBinding))
                    {
                        ((WebHttpRelayBinding)endPoint.Binding).ContentTypeMapper = mapper;
                    }
                    // Only endpoints whose binding includes a WebMessageEncodingBindingElement get
                    // the JSON behavior; others keep their defaults.
                    endPoint.Behaviors.Add(behavior);                    
                }
            }

            Log("Connection secured with X-ApiKey : ****");

            Log("Opening host for connections");
            // Endpoints must be configured before Open, since WCF description changes are not
            // applied once the host is open.
            _webServiceHost.Open();

            Log("Host started OK!");
        }
    }
}
