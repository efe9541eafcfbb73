/*
 * Holds one connector row parsed from management output: name, protocol column, started and
 * disposed flags.
 */
using System;

namespace CYNOVIK.MonitorAgent.Mule.Models
{
    public class Connector
    {
        public String Name { get; set; }
        public String Protocol { get; set; }
        public Boolean Started { get; set; }
        public Boolean Disposed { get; set; }
    }
}
