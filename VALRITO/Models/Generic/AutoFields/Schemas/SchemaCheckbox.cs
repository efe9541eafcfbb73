/*
 * Builds one form checkbox entry: the constructor puts name, label and help into property, label
 * and description, and the entry's type is fixed.
 */
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A checkbox bound to a boolean property.
    /// </summary>
    public class SchemaCheckbox : Schema
    {
        public SchemaCheckbox(string name, string label, string help)
        {
            this.property = name;
            this.label = label;
            this.description = help;
        }

        public string label { get; set; }

        protected override string TypeName
        {
            // Fixed text, since assigning type throws.
            get { return "checkbox"; }
        }
    }
}
