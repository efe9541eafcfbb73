// Part of the Azure management stand-in (see AzureManagementServer.cs). Every non-abstract class of this
// assembly that implements IRouteHandler is asked, in turn, to answer a signed-in request before the data
// folder's plain files are served; a handler for more resource providers is added as a file of its own.
namespace AzureManagementApi
{
    public interface IRouteHandler
    {
        /// <summary>
        /// Answers the request, or returns null when it is not one of this handler's routes.
        /// </summary>
        AzureResponse Handle(AzureRequest request, DataStore store);
    }
}
