using System.Collections.Generic;

namespace VALRITO.Models.Generic.DynamicValues.Control
{
    /// <summary>Every listed resource of an application asks for the value of one action.</summary>
    public class ControlApplication
    {
        public string Name { get; set; }
        public string Action { get; set; }
        public List<ControlResource> Resources { get; set; }
    }
}
