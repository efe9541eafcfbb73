using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace CYNOVIK.Libraries.Contracts.Helpers
{
    /// <summary>
    /// Lets a service host built from a service type serve the one API instance the service has
    /// already created (with its settings and connection), instead of constructing its own.
    /// </summary>
    public class ServiceApiBehavior : IServiceBehavior, IInstanceProvider
    {
        private readonly Func<object> _serviceApi;

        public ServiceApiBehavior(Func<object> serviceApi)
        {
            _serviceApi = serviceApi;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase channelDispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                var channelDispatcher = channelDispatcherBase as ChannelDispatcher;
                if (channelDispatcher == null)
                {
                    continue;
                }

                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.InstanceProvider = this;
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return _serviceApi();
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return _serviceApi();
        }

        /// <summary>
        /// The instance belongs to the service and lives as long as it, so nothing is released.
        /// </summary>
        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }
    }
}
