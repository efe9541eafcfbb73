/*
 * Serializable value, description and link; unlike LightCustomValue it does not derive from
 * AlarmBaseClass.
 */
using System;
namespace CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Models
{
    [Serializable]
    public class CustomValue
    {
        public CustomValue()
        {
        }

        public string Value { get; set; }
        public string Description { get; set; }
        public string WebSite { get; set; }
    }
}
