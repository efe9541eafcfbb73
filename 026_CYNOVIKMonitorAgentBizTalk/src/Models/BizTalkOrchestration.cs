/*
 * An orchestration that uses the shared artifact shape and adds its enlistment status and its
 * version text.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkOrchestration : BizTalkArtifact
    {
        /// <summary>nOrchestrationStatus: 1 unenlisted, 2 enlisted (stopped), 3 started.</summary>
        public int Status { get; set; }
        public string Version { get; set; }
    }
}
