/*
 * A BizTalk application with its numeric id, its description and whether it is the default.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkApplication
    {
        public int ApplicationId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDefault { get; set; }
    }
}
