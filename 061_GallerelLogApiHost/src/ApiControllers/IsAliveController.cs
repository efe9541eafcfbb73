/*
 * Answers a liveness probe on GET api/IsAlive with a fixed JSON body and does no other work, so a
 * 200 shows only that the host and its routing respond.
 */
namespace Gallerel.LogApiHost.ApiControllers
{
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using VALRITO.Libraries.Common.Generic;
    using System.Web.Http.Description;
    using Swagger.Net.Annotations;
    using Swagger.Net.Examples;
    using VALRITO.Models.Generic.Communication.Http.Errors;
    using System;

    [RoutePrefix("api/IsAlive")]
    public class IsAliveController : BaseApiController
    {
        /// <summary>
        /// Returns true if this webservice is alive; otherwise, false.
        /// </summary>
        [Route("")]
        [SwaggerResponse(HttpStatusCode.OK, Description = "true, if this API is operational; otherwise, false", Type = typeof(bool))]
        [HttpGet]
        public HttpResponseMessage True()
        {
            // bool.TrueString is "True", and lowering it gives "true", the JSON boolean literal
            // that the base class sends as application/json.
            return Response_Json(HttpStatusCode.OK, Request, Strings.GenerateStreamFromString(bool.TrueString.ToLower()));
        }
    }
}
