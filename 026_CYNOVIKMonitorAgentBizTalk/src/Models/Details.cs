/*
 * A property object that also carries nested properties. The list is created empty, ready for
 * entries.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.BizTalk.Models
{
    public class Details : PropertyObject
    {
        public List<PropertyObject> Properties;

        public Details()
        {
            Properties = new List<PropertyObject>();
        }
    }
}
