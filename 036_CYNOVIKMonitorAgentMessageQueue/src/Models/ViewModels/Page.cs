/*
 * One pagination entry as built by SourceHelper.PageGeneration. A PageNumber of -1 marks a
 * disabled gap, and ActiveClass holds "active", "disabled" or an empty string.
 */
namespace CYNOVIK.MonitorAgent.MessageQueue.Models.ViewModels
{
    public class Page
    {
        public int PageNumber { get; set; }

        public string DisplayName { get; set; }

        public string ActiveClass { get; set; }
    }
}
