// Stands in for the Swagger.Net package (not served): the members the Log API host names. The API
// documentation itself is not generated; these types carry what the code states about it.
using System;
using System.Net;

namespace Swagger.Net.Annotations
{
    /// <summary>
    /// Documents one response of an action: its status code, description and body type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        public SwaggerResponseAttribute(HttpStatusCode statusCode)
        {
            StatusCode = (int)statusCode;
        }

        public int StatusCode { get; private set; }
        public string Description { get; set; }
        public Type Type { get; set; }
    }
}
