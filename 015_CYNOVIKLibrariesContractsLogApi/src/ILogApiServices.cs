/*
 * Declares three WCF contracts with the same LogEvent operation, differing in session mode and in
 * whether a reply comes back. The first allows sessions and returns a LogReceipt. The one-way
 * contract forbids sessions and returns nothing. The third requires a session.
 */
using System.ServiceModel;
using CYNOVIK.Libraries.Contracts.LogApi.Data;
using WCFExtras.Wsdl.Documentation;

namespace CYNOVIK.Libraries.Contracts.LogApi
{
    [XmlComments]
    [ServiceContract(
        Namespace = "http://schemas.logproduct.example/LogApi/2012/1",
        SessionMode = SessionMode.Allowed)]
    public interface ILogApiService
    {
        [OperationContract]
        LogReceipt LogEvent(Event e, int logAgentId);
    }

    [ServiceContract(
        Namespace = "http://schemas.logproduct.example/LogApi/2012/1",
        SessionMode = SessionMode.NotAllowed)]
    [XmlComments]
    public interface ILogApiServiceOneWay
    {
        /// <summary>
        /// A one-way operation must return void, so the caller gets no receipt and no service-side
        /// fault.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void LogEvent(Event e, int logAgentId);
    }

    [XmlComments]
    [ServiceContract(
        Namespace = "http://schemas.logproduct.example/LogApi/2012/1",
        SessionMode = SessionMode.Required)]
    public interface ILogApiServiceSessionful
    {
        [OperationContract]
        LogReceipt LogEvent(Event e, int logAgentId);
    }
}
