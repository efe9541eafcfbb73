/*
 * Records an HTTP call's outcome as a status code, raw body text and any caught exception, and
 * wraps that record in an exception so it can be thrown with the failure.
 */
using System;
using System.Net;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class ApiResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public Exception Exception { get; set; }
        public string Body { get; set; }        
    }
    public class ApiResponseException : Exception
    {
        public ApiResponse Response { get; set; }

        /// <summary>
        /// Every constructor stores the given response as is and never checks it for null.
        /// </summary>
        public ApiResponseException(ApiResponse response) : base()
        {
            this.Response = response;
        }

        public ApiResponseException(string message, ApiResponse response) : base(message)
        {
            this.Response = response;
        }

        public ApiResponseException(string message, Exception inner, ApiResponse response) : base(message, inner)
        {
            this.Response = response;
        }
    }
}
