// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
namespace Swagger.Net
{
    /// <summary>
    /// The schemas of the document's models.
    /// </summary>
    public class SchemaRegistry
    {
    }
}
