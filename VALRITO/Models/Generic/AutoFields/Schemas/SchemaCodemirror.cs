/*
 * A code-editor entry of a form: the constructor sets the bound property, label, help text and
 * language mode, and the base Schema reads its type from TypeName, so the type needs no assigning.
 */
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A code-editor field; mode is the CodeMirror language mode, e.g. "sql".
    /// </summary>
    public class SchemaCodemirror : Schema
    {
        public SchemaCodemirror(string property, string label, string description, string mode)
        {
            this.property = property;
            this.label = label;
            this.description = description;
            this.mode = mode;
        }

        public string label { get; set; }

        public string mode { get; set; }

        /// <summary>
        /// Schema.type returns this, so every instance is written with type "codemirror".
        /// </summary>
        protected override string TypeName
        {
            get { return "codemirror"; }
        }
    }
}
