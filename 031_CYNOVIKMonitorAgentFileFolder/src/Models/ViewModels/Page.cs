/*
 * One page entry: its number, display name and active-class text.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels
{
    public class Page
    {
        public int PageNumber { get; set; }

        public string DisplayName { get; set; }

        public string ActiveClass { get; set; }

    }
}
