namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    /// <summary>An adapter handler of a host: Direction 1 receive, 2 send.</summary>
    public class BizTalkAdapter
    {
        public int AdapterId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Direction { get; set; }
        public int HostId { get; set; }
    }
}
