/*
 * Extends the service settings with the list of Mule servers, which the constructor starts as an
 * empty list.
 */
using VALRITO.Libraries.Service.Models;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.Mule.Models
{
    public class ExtendedServiceSettings : ServiceSettings
    {
        private List<MuleObject> _Mules;

        public List<MuleObject> Mules { get => _Mules; set => _Mules = value; }

        public ExtendedServiceSettings()
        {
            Mules = new List<MuleObject>();
        }
    }
}
