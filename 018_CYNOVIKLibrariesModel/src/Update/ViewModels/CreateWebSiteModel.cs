/*
 * Groups the physical root and application paths, application name, virtual path, application pool
 * and server name for one web site.
 */
namespace CYNOVIK.Libraries.Model.Update.ViewModels
{
    public class CreateWebSiteModel
    {
        public string physicalRootPath { get; set; }
        public string physicalApplicationPath { get; set; }

        public string applicationName { get; set; }
        public string virtualPath { get; set; }

        public string applicationPool { get; set; }
        public string server { get; set; }
    }
}
