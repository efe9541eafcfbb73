/*
 * ActiveMQ settings built on TimeLimit, which the constructor marks Enabled by default.
 */
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;

namespace CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings
{
    public class ActiveMQOption : TimeLimit
    {
        public ActiveMQOption() {
            Enabled = true;
        }
    }
}
