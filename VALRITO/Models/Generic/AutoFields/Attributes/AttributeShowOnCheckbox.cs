using System;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Attributes
{
    /// <summary>
    /// Shows a field only while the named checkbox of the same item is ticked; the field stays
    /// optional.
    /// </summary>
    public class AttributeShowOnCheckbox : IAttribute
    {
        public AttributeShowOnCheckbox(string checkbox)
        {
            ngShow = String.Format("$data.{0}", checkbox);
        }

        public string ngShow { get; set; }
    }
}
