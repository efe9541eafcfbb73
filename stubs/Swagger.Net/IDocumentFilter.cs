// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System.Web.Http.Description;

namespace Swagger.Net
{
    /// <summary>
    /// Changes the whole API document after it is built.
    /// </summary>
    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }
}
