// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System.Collections.Generic;

namespace Swagger.Net
{
    /// <summary>
    /// The API document: its paths by route.
    /// </summary>
    public class SwaggerDocument
    {
        public IDictionary<string, PathItem> paths { get; set; }
    }
}
