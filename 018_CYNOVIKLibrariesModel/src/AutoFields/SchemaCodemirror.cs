/*
 * Schema for a code editor input with a label, a description and an editor mode string; its type
 * is set to codemirror at construction.
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using System;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.AutoFields
{   
   public class SchemaCodemirror : Schema
    {
        public SchemaCodemirror(string property, string label, string description, string mode) 
        {
            this.property = property;
            this.fieldType = FieldType.codemirror;
            this.label = label;
            this.description = description;
            this.mode = mode;            
        }
        public override string property { get; set; }
        /// <summary>
        /// Computed from fieldType, which JsonIgnore hides, so JSON carries only the string
        /// "codemirror" unless fieldType is changed later; assigning type throws.
        /// </summary>
        public override string type { get { return Enum.GetName(typeof(FieldType), fieldType); } set { throw new NotImplementedException(); } }
        public override string description { get; set; }
        [JsonIgnore]
        public FieldType fieldType { get; set; }
        public string label { get; set; }
        public string mode { get; set; }
    }
}
