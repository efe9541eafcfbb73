using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The older name of a log agent. It is a LogAgent; LogAgentSourceId is its LogAgentId.
    /// </summary>
    [Serializable]
    public class LogAgentSource : LogAgent
    {
        public int? LogAgentSourceId
        {
            get { return LogAgentId; }
            set { LogAgentId = value; }
        }
    }
}
