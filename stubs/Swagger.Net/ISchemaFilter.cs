// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System;

namespace Swagger.Net
{
    /// <summary>
    /// Changes the schema of one model type after it is built.
    /// </summary>
    public interface ISchemaFilter
    {
        void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type);
    }
}
