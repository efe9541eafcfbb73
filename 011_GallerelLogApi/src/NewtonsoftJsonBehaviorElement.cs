using CYNOVIK.Libraries.Contracts.Formatters;
using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Web;

namespace Gallerel.LogApi
{
    /// <summary>
    /// Lets Web.config put 014's JSON web behaviour on the services' REST endpoints (IsAlive,
    /// Information), as the self-hosted services get it from their web host.
    /// </summary>
    public class NewtonsoftJsonBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get { return typeof(NewtonsoftJsonBehavior); }
        }

        protected override object CreateBehavior()
        {
            return new NewtonsoftJsonBehavior
            {
                DefaultOutgoingRequestFormat = WebMessageFormat.Json,
                DefaultOutgoingResponseFormat = WebMessageFormat.Json
            };
        }
    }
}
