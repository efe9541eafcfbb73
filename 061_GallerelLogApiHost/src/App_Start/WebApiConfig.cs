namespace Gallerel.LogApiHost
{
    using System.Web.Http;

    /// <summary>
    /// Web API start-up: the controllers are reached by their attribute routes only.
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
        }
    }
}
