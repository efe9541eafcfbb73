/*
 * Holds one endpoint row parsed from management output: name, address, flow, and its inbound,
 * outbound and connected flags.
 */
using System;

namespace CYNOVIK.MonitorAgent.Mule.Models
{
    public class EndPoint
    {
        public String Name { get; set; }
        public String Address { get; set; }
        public String Flow { get; set; }
        public Boolean Inbound { get; set; }
        public Boolean Outbound { get; set; }
        public Boolean Connected { get; set; }
    }
}
