using CYNOVIK.Libraries.Model.Config;
using System.Collections.Generic;

namespace CYNOVIK.Service.MonitoringService.Models
{
    /// <summary>
    /// One alarm to send after a sync, with the monitor views whose status changed for it and the
    /// changed resources in them.
    /// </summary>
    public class AlarmGroup
    {
        public AlarmGroup()
        {
            MonitorViews = new List<MonitorView>();
            Resources = new List<Resource>();
        }

        public Alarm Alarm { get; set; }
        public List<MonitorView> MonitorViews { get; set; }
        public List<Resource> Resources { get; set; }
    }
}
