/*
 * Size check settings for a SQL connection: the base limits, an enabled flag, and a per-database
 * list that starts empty.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SizeCheck : SizeBase
    {
        public SizeCheck()
        {
            this.SpecificSizeChecks = new List<SpecificSizeCheck>();
        }
        public bool Enabled { get; set; }
        public List<SpecificSizeCheck> SpecificSizeChecks { get; set; }
    }
}
