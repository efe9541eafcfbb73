using System;
using System.Collections.Generic;
namespace CYNOVIK.Libraries.Plugins.Core.Alarms.Models
{
    /// <summary>
    /// One delivery step of a distributed alarm, for the monitor views it concerns.
    /// </summary>
    public class AlarmHistory
    {
        public AlarmHistory()
        {
            MonitorViewIds = new List<int>();
        }

        public List<int> MonitorViewIds { get; set; }
        public DateTime LogDateTime { get; set; }
        public string LogText { get; set; }
        public AlarmHistoryStatusCode StatusCode { get; set; }
    }
}
