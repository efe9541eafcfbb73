using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A checkbox bound to a boolean property.
    /// </summary>
    public class SchemaCheckbox : Schema
    {
        public SchemaCheckbox(string property, string label, string description)
        {
            this.property = property;
            this.label = label;
            this.description = description;
        }

        public string label { get; set; }

        protected override string TypeName
        {
            get { return "checkbox"; }
        }
    }
}
