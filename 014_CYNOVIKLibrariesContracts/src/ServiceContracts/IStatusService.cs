/*
 * Declares a WCF contract whose two HTTP GET operations return JSON: source details at "source"
 * and a liveness flag.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.Libraries.Contracts.ServiceContracts
{
    [ServiceContract]
    public interface IStatusService
    {
        [OperationContract]
        [WebGet(UriTemplate = "source", ResponseFormat = WebMessageFormat.Json)]
        Source GetSourceInformation();

        /// <summary>
        /// The boolean reply is serialized as a bare JSON value.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "IsAlive", ResponseFormat = WebMessageFormat.Json)]
        bool IsAlive();
    }
}
