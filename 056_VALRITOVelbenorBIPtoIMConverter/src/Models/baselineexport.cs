/*
 * Shape of a baseline export: landscapes, each with actor, integration, contract and service
 * lists. Converter reads only the first landscape.
 */
using VALRITO.Velbenor.BIPtoIMConverter.Models.Config;
using System.Collections.Generic;

namespace VALRITO.Velbenor.BIPtoIMConverter.Models
{
    public class baselineexport
    {
        public List<landscape> landscape { get; set; }
    }

    public class landscape
    {
        public List<actor> actors { get; set; }
        public List<integration> integrations { get; set; }
        public List<contract> contracts { get; set; }
        public List<service> services { get; set; }
    }
}
