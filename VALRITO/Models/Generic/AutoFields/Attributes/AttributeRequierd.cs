using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Attributes
{
    /// <summary>
    /// Marks a field required (or not). ngFocus starts as "", so it is written as "" rather than
    /// null.
    /// </summary>
    public class AttributeRequierd : IAttribute
    {
        public AttributeRequierd()
        {
            ngFocus = "";
        }

        public bool required { get; set; }

        public string ngFocus { get; set; }
    }
}
