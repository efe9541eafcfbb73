// Part of the Azure management stand-in (see AzureManagementServer.cs): what a handler answers.
using Newtonsoft.Json;

namespace AzureManagementApi
{
    public class AzureResponse
    {
        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; } = "application/json";

        public string Body { get; set; } = "";

        public static AzureResponse Json(object value, int statusCode = 200)
        {
            return new AzureResponse { StatusCode = statusCode, Body = value is string ? (string)value : JsonConvert.SerializeObject(value) };
        }

        /// <summary>
        /// Token errors get this nested shape too, unlike Azure AD, which puts error and
        /// error_description at the top level.
        /// </summary>
        public static AzureResponse Error(int statusCode, string code, string message)
        {
            return Json(new { error = new { code, message } }, statusCode);
        }
    }
}
