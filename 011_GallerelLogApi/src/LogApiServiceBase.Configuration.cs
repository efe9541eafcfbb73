using CYNOVIK.Libraries.Model.Api.v2;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Web;

namespace Gallerel.LogApi
{
    /// <summary>
    /// The rest of the base contract for the Log API services: they offer no actions and have no
    /// configuration of their own, so configuration is answered 501 Not Implemented.
    /// </summary>
    public partial class LogApiServiceBase
    {
        public ApiCollection Actions(string filter)
        {
            return new ApiCollection { Collection = new Collection { Items = new List<Item>() } };
        }

        public ApiCollection Configuration()
        {
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotImplemented;
            return null;
        }

        public ApiCollection SaveConfiguration(string configuration)
        {
            return Configuration();
        }
    }
}
