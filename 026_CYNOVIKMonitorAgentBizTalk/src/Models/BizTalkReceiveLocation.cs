/*
 * A receive location uses the shared artifact shape and adds whether it is enabled.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkReceiveLocation : BizTalkArtifact
    {
        public bool Enabled { get; set; }
    }
}
