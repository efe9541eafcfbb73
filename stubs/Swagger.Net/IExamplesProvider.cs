// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
namespace Swagger.Net.Examples
{
    /// <summary>
    /// Gives the example object shown for a request or response.
    /// </summary>
    public interface IExamplesProvider
    {
        object GetExamples();
    }
}
