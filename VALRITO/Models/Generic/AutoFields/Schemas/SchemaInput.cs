/*
 * Describes a plain form input whose input type text is chosen from the caller's FieldType. The
 * constructor stores the bound property, kind, label and help. The kind itself is left out of the
 * JSON, and the inherited type property reads TypeName, which maps the kind to its text.
 */
using Newtonsoft.Json;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A plain input whose kind comes from the caller's FieldType, written as the input type:
    /// FieldType.String gives "text", FieldType.Int "number", FieldType.Bool "checkbox".
    /// </summary>
    public class SchemaInput : Schema
    {
        public SchemaInput(string name, FieldType type, string label, string help)
        {
            this.property = name;
            this.fieldType = type;
            this.label = label;
            this.description = help;
        }

        [JsonIgnore]
        public FieldType fieldType { get; set; }

        public string label { get; set; }

        protected override string TypeName
        {
            get
            {
                // Aliases share the value of their kind, so FieldType.Int hits the Number case and
                // gives "number".
                switch (fieldType)
                {
                    case FieldType.Number:
                        return "number";
                    case FieldType.Checkbox:
                        return "checkbox";
                    case FieldType.Password:
                        return "password";
                    case FieldType.TextArea:
                        return "textarea";
                    case FieldType.Hidden:
                        return "hidden";
                    // Text and its aliases, such as String, give "text".
                    default:
                        return "text";
                }
            }
        }
    }
}
