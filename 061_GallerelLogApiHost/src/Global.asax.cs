namespace Gallerel.LogApiHost
{
    using System.Web;
    using System.Web.Http;

    /// <summary>
    /// The web application the server starts: configures log4net from Web.config and Web API.
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            log4net.Config.XmlConfigurator.Configure();
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
