namespace Gallerel.LogApiHost.ApiControllers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Web.Http;
    using VALRITO.Models.Generic;
    using CYNOVIK.Libraries.Contracts.RestApi.Validation;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Models.Generic.Communication.Http.Errors;

    using log4net;

    /// <summary>
    /// Base for the API controllers: shared logger, JSON response builders and model validation
    /// into Error lists.
    /// </summary>
    public abstract class BaseApiController : ApiController
    {
        #region Logging
        /// <summary>
        /// The logger
        /// </summary>
        internal static readonly ILog log = log4net.LogManager.GetLogger("LogAPI");
        #endregion

        #region Response Methods 
        /// <summary>
        /// Returns the response_ json from object.
        /// </summary>
        /// <param name="statusCode">The status code.</param>
        /// <param name="request">The request.</param>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        internal HttpResponseMessage Response_Json_FromObject(HttpStatusCode statusCode, HttpRequestMessage request, object obj)
        {
            // The whole object is serialized into a memory stream first, so the body is fully
            // built before the response is created.
            return Response(statusCode, request, Strings.GenerateStreamFromString(Newtonsoft.Json.JsonConvert.SerializeObject(obj)), "application/json");
        }

        /// <summary>
        /// JSONs the specified data.
        /// </summary>
        /// <param name="statusCode">The status code.</param>
        /// <param name="request">The request.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        internal HttpResponseMessage Response_Json(HttpStatusCode statusCode, HttpRequestMessage request, MemoryStream data)
        {
            return Response(statusCode, request, data, "application/json");
        }

        /// <summary>
        /// Responses the specified data.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="data">The data.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="forceDownload">if set to <c>true</c> [force download].</param>
        /// <returns></returns>
        internal HttpResponseMessage Response(HttpRequestMessage request, MemoryStream data, string contentType, string filename = null, bool forceDownload = false)
        {
            return Response(HttpStatusCode.OK, request, data, contentType, filename, forceDownload);
        }

        /// <summary>
        /// Responses the specified status code.
        /// </summary>
        /// <param name="statusCode">The status code.</param>
        /// <param name="request">The request.</param>
        /// <param name="data">The data.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <param name="filename">The filename.</param>
        /// <param name="forceDownload">if set to <c>true</c> [force download].</param>
        /// <returns></returns>
        internal HttpResponseMessage Response(HttpStatusCode statusCode, HttpRequestMessage request, MemoryStream data, string contentType, string filename = null, bool forceDownload = false)
        {
            
            // CreateResponse uses the request's configuration, so the request must be the current
            // one, not null.
            var httpResponse = request.CreateResponse(statusCode);
            // ToArray copies the stream's whole contents regardless of its current position, so
            // callers need not rewind it.
            httpResponse.Content = new ByteArrayContent(data.ToArray());


            if (contentType != null)
            {
                httpResponse.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }

            // A filename alone does nothing; a Content-Disposition header is only added when
            // forceDownload is also true.
            if (filename != null)
            {
                if (forceDownload)
                {
                    httpResponse.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("Filename");
                    httpResponse.Content.Headers.ContentDisposition.FileName = filename;
                }
            }

            return httpResponse;
        }

        #endregion

        #region Helper Methods 

        /// <summary>
        /// Validates the item.
        /// </summary>
        /// <typeparam name="T"></typeparam> 
        /// <param name="data">The data.</param>
        /// <returns></returns>
        internal List<Error> ValidateItem<T>(T data) where T : class
        {
            var list = new List<Error>();

            // A null body yields exactly one error, so callers can rely on a non-empty list
            // meaning the event is unusable.
            if (data == null)
            {
                list.Add(new Error { Title = "No object was posted", Message = "The posted (PUT/POST) object is missing or badly formatted!" });

                return list;
            }

            EntityValidationResult validationResult;
            validationResult = EntityValidator.Validate(data);
            

            if (validationResult.HasError)
            {
                foreach (ValidationResult error in validationResult.Errors)
                {
                    // A validation result with no member names adds nothing to the list, so such
                    // errors are not reported.
                    foreach (string name in error.MemberNames)
                    {
                        list.Add(new Error { Title = name, Message = error.ErrorMessage });
                    }
                }
            }

            return list;
        }
        #endregion
    }
}
