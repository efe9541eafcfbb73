/*
 * One pagination link: its page number, label and the CSS class that marks it active.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class Page
    {
        public int PageNumber { get; set; }
        public string DisplayName { get; set; }
        public string ActiveClass { get; set; }
    }
}
