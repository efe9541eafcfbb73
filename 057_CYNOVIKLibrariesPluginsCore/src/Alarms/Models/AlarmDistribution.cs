using System;
using System.Collections.Generic;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Models
{
    /// <summary>
    /// What a distribution plugin reports back: a history entry per delivery step, and the
    /// exception that stopped it, if any.
    /// </summary>
    public class AlarmDistribution
    {
        public AlarmDistribution()
        {
            History = new List<AlarmHistory>();
        }

        public List<AlarmHistory> History { get; set; }
        public Exception Exception { get; set; }
    }
}
