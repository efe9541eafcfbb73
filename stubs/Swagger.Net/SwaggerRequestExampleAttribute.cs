// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System;

namespace Swagger.Net.Examples
{
    /// <summary>
    /// Names the example provider of an action's request body type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerRequestExampleAttribute : Attribute
    {
        public SwaggerRequestExampleAttribute(Type requestType, Type examplesProviderType)
        {
            RequestType = requestType;
            ExamplesProviderType = examplesProviderType;
        }

        public Type RequestType { get; private set; }
        public Type ExamplesProviderType { get; private set; }
    }
}
