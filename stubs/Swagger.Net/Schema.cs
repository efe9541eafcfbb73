// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System.Collections.Generic;

namespace Swagger.Net
{
    /// <summary>
    /// The documented schema of a model: its properties by name.
    /// </summary>
    public class Schema
    {
        public IDictionary<string, Schema> properties { get; set; }
    }
}
