/*
 * Schema entries for form fields. SchemaInput takes any FieldType from the caller, while
 * SchemaCheckbox and SchemaRepeat fix their type. SchemaInputAttrMsgs adds attribute and message
 * objects, and SchemaInputPlaceholderAttrMsgs adds a placeholder on top of those. In each class,
 * type is computed from the JsonIgnore'd fieldType, so JSON carries only the lower-case enum name,
 * and assigning type throws.
 */
using CYNOVIK.Libraries.Model.AutoFields;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class SchemaInput : Schema
    {
        public SchemaInput(string property, FieldType fieldType, string label, string description)
        {            
            this.property = property;
            this.fieldType = fieldType;
            this.label = label;
            this.description = description;
        }
        public override string property { get; set; }
        /// <summary>
        /// FieldType.password yields "password", while a value outside the enum makes Enum.GetName
        /// return null.
        /// </summary>
        public override string type { get { return Enum.GetName(typeof(FieldType), fieldType); } set { throw new NotImplementedException(); } }
        [JsonIgnore]
        public FieldType fieldType { get; set; }
        public string label { get; set; }
        public override string description { get; set; }
    }

    public class SchemaCheckbox : Schema
    {
        public SchemaCheckbox(string property, string label, string description)
        {
            this.property = property;
            this.fieldType = FieldType.checkbox;
            this.label = label;
            this.description = description;
        }
        public override string property { get; set; }
        public override string type { get { return Enum.GetName(typeof(FieldType), fieldType); } set { throw new NotImplementedException(); } }
        public override string description { get; set; }
        [JsonIgnore]
        public FieldType fieldType { get; set; }
        public string label { get; set; }
    }

    public class SchemaRepeat : Schema
    {
        /// <summary>
        /// The schema list holds the fields of each repeated entry. The modelTemplate object is not
        /// kept as an object but stored as a single-quoted JSON string.
        /// </summary>
        public SchemaRepeat(string property, string label, string description, List<ISchema> schema, Object modelTemplate)
        {
            this.property = property;
            this.fieldType = FieldType.repeat;
            this.label = label;
            this.description = description;
            // The template is embedded using single quotes. Existing apostrophes are turned into
            // the entity &#39; first, and only then are double quotes turned into single quotes.
            // If the order were reversed, the new quotes would be entity-encoded as well. For
            // example, {"a":"it's"} becomes {'a':'it&#39;s'}.
            this.modelTemplate = JsonConvert.SerializeObject(modelTemplate).Replace("'", "&#39;").Replace('"', '\'');
            // The list is stored by reference, so later changes the caller makes to it appear in
            // this schema.
            this.schema = schema;
        }
        public override string property { get; set; }
        public override string type { get { return Enum.GetName(typeof(FieldType), fieldType); } set { throw new NotImplementedException(); } }
        [JsonIgnore]
        public FieldType fieldType { get; set; }
        public string label { get; set; }
        public override string description { get; set; }
        public string modelTemplate { get; set; }
        public List<ISchema> schema { get; set; }
    }

    public class SchemaInputAttrMsgs : SchemaInput
    {
        /// <summary>
        /// Passes the first four arguments to SchemaInput unchanged and keeps attr and msgs as
        /// given, which may be any IAttr, such as AttrRequierd or AttrShowOnCheckbox.
        /// </summary>
        public SchemaInputAttrMsgs(string property, FieldType fieldType, string lable, string description, IAttr attr, IMsgs msgs) :
            base(property, fieldType, lable, description)
        {
            this.attr = attr;
            this.msgs = msgs;
        }
        public IAttr attr { get; set; }
        public IMsgs msgs { get; set; }
    }

    public class SchemaInputPlaceholderAttrMsgs : SchemaInputAttrMsgs
    {
        /// <summary>
        /// placeholder is the only value set here; everything else flows through both base
        /// constructors.
        /// </summary>
        public SchemaInputPlaceholderAttrMsgs(string property, FieldType fieldType, string label, string description, string placeholder, IAttr attr, IMsgs msgs) :
            base(property, fieldType, label, description, attr, msgs)
        {           
            this.placeholder = placeholder;
        }
        public string placeholder { get; set; }
    }
}
