/*
 * Size limits for one named database, with its own description.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SpecificSizeCheck : SizeBase
    {
        public string DatabaseName { get; set; }

        public string Description { get; set; }
    }
}
