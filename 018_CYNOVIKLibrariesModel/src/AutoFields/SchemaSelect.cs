/*
 * Schema for a select input whose options come from list, a string stored as given; its type is
 * fixed to select and serializes as "select".
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using System;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class SchemaSelect : Schema
    {
        public SchemaSelect(string property, string label, string description, string list)
        {
            this.property = property;
            this.fieldType = FieldType.select;
            this.label = label;
            this.description = description;
            this.list = list;            
        }
        /// <summary>
        /// Unlike in SchemaInputAttrMsgs, attr and msgs are not set by the constructor and stay
        /// null until assigned afterwards.
        /// </summary>
        public IAttr attr { get; set; }
        public IMsgs msgs { get; set; }
        public override string property { get; set; }
        public override string type { get { return Enum.GetName(typeof(FieldType), fieldType); } set { throw new NotImplementedException(); } }
        public override string description { get; set; }
        [JsonIgnore]
        public FieldType fieldType { get; set; }
        public string label { get; set; }
        public string list { get; set; }
    }
}
