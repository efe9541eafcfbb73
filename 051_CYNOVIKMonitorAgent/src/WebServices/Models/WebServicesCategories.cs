/*
 * Category numbers of the web service resources; the only one, WebService, is 1.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public static class WebServicesCategories
    {
        public static int WebService
        {
            get
            {
                return 1;
            }
        }
    }
}
