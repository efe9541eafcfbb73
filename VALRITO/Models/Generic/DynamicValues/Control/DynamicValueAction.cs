using System.Collections.Generic;

namespace VALRITO.Models.Generic.DynamicValues.Control
{
    /// <summary>What the client posts to LoadDynamicValues: the resources it shows, singly or by category or application.</summary>
    public class DynamicValueAction
    {
        public List<ControlResource> Resources { get; set; }
        public List<ControlCategory> Categories { get; set; }
        public List<ControlApplication> Applications { get; set; }
    }
}
