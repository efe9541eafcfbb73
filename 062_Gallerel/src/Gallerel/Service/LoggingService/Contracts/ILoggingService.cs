using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Api.v1_0;
using CYNOVIK.Libraries.Model.Api.v4.SearchFieldExpressions;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using System.ServiceModel;
using System.ServiceModel.Web;
using Gallerel.Service.LoggingService.Models;
namespace Gallerel.Service.LoggingService.Contracts
{
    /// <summary>
    /// All operations are JSON POST web calls returning an ApiCollection.
    /// </summary>
    [ServiceContract]
    public interface ILoggingService : ICoreServices, IBaseContract
    {
        /// <summary>
        /// Tests a search field expression
        /// </summary>
        /// <param name="expressionTest"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST",
           RequestFormat = WebMessageFormat.Json)]
        ApiCollection SearchFieldExpressionTest(ExpressionTest expressionTest);

        /// <summary>
        /// Resolves a list of search fields by analyzing prototype search fields
        /// </summary>
        /// <param name="resolveExpressions"></param>
        /// <returns></returns>
        [OperationContract]
        [WebInvoke(Method = "POST",
           RequestFormat = WebMessageFormat.Json)]
        ApiCollection SearchFieldResolveExpressions(ResolveExpressions resolveExpressions);

        /// <summary>
        /// Re-index the database (used by the web application)
        /// </summary>
        /// <param name="messageTypes">A List with the message type ID's to start reindexing on</param>
        /// <returns>A ApiColletion instance</returns>
        [OperationContract]
        [WebInvoke(Method = "POST",
           RequestFormat = WebMessageFormat.Json)]
        ApiCollection Reindex(List<CYNOVIK.Libraries.Model.Config.MessageType> messageTypes);

        /// <summary>
        /// Re-index a list of events based on events from external systems
        /// </summary>
        /// <param name="eventsToReindex">list of events to be re-indexed</param>
        /// <returns>ApiCollection result object</returns>
        [OperationContract]
        [WebInvoke(Method = "POST",
           RequestFormat = WebMessageFormat.Json)]
        ApiCollection ReindexEvents(List<EventItem> eventsToReindex);        
    }
}
