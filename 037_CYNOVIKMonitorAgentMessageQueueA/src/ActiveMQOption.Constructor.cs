/*
 * Declares a public parameterless constructor for the partial ActiveMQOption settings class.
 */
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;

namespace CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings
{
    public partial class ActiveMQOption : TimeLimit
    {
        /// <summary>
        /// The body is empty, so only the base TimeLimit constructor runs.
        /// </summary>
        public ActiveMQOption()
        {

        }
    }
}
