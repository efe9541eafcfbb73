// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System;
using System.Net;

namespace Swagger.Net.Examples
{
    /// <summary>
    /// Names the example provider of one response status of an action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class SwaggerResponseExampleAttribute : Attribute
    {
        public SwaggerResponseExampleAttribute(HttpStatusCode statusCode, Type examplesProviderType)
        {
            StatusCode = statusCode;
            ExamplesProviderType = examplesProviderType;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public Type ExamplesProviderType { get; private set; }
    }
}
