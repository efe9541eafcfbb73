/*
 * Holds a named module with its part statuses and derives the module's overall status as the most
 * severe part status, judged by the enum's numeric order.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4
{
    public class ModuleStatus
    {
        public string Name { get; set; }
        public MonitorStatusCode Status
        {
            get
            {
                if (Parts == null)
                {
                    return MonitorStatusCode.OK;
                }
                else
                {
                    MonitorStatusCode worst = MonitorStatusCode.OK;
                    // An empty list, like a null one, yields OK; otherwise the greatest Status by
                    // enum order wins.
                    foreach (PartStatus p in Parts)
                    {
                        if (worst < p.Status)
                        {
                            worst = p.Status;
                        }
                    }
                    return worst;
                }
            }
        }

        public List<PartStatus> Parts { get; set; }
    }
}
