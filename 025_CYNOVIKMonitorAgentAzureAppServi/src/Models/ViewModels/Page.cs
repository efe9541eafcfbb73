/*
 * One pagination link: target page number, label text, and a class string for the current page.
 */
namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.ViewModels
{
    public class Page
    {
        public int PageNumber { get; set; }

        public string DisplayName { get; set; }

        public string ActiveClass { get; set; }
    }
}
