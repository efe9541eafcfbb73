/*
 * A receive port uses the shared artifact shape and adds nothing to it.
 */
using System;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class BizTalkReceivePort : BizTalkArtifact
    {
    }
}
