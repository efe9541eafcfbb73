using System.Collections.Generic;
using Newtonsoft.Json;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A list property edited as repeated groups: each item is drawn with the nested schema, and a
    /// new item starts as a copy of the model template.
    /// </summary>
    public class SchemaRepeat : Schema
    {
        public SchemaRepeat(string name, string label, string help, List<ISchema> schema, object defValue)
        {
            this.property = name;
            this.label = label;
            this.description = help;
            // The template is embedded in an HTML attribute in single quotes: apostrophes become
            // &#39; first, then double quotes become single quotes ({"a":"it's"} gives
            // {'a':'it&#39;s'}).
            this.modelTemplate = JsonConvert.SerializeObject(defValue).Replace("'", "&#39;").Replace('"', '\'');
            this.schema = schema;
        }

        public string label { get; set; }

        public string modelTemplate { get; set; }

        public List<ISchema> schema { get; set; }

        protected override string TypeName
        {
            get { return "repeat"; }
        }
    }
}
