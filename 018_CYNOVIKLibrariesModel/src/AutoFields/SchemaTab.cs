/*
 * One tab holding its own list of child schemas; SchemaContainers creates it when its container
 * type is tab and fills schema with AddRange.
 */
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class SchemaTab : Schema, ISchemaContainer
    {
        [JsonIgnore]
        public ContainerType fieldType { get; private set; }

        public SchemaTab(string property, string name)
        {
            this.property = property;
            this.name = name;
            this.fieldType = ContainerType.tab;
            this.description = description;
            this.schema = new List<ISchema>();
        }
        public override string property { get; set; }
        /// <summary>
        /// Computed from fieldType, which has a private setter and is hidden from JSON, so type
        /// always serializes as "tab"; assigning type throws.
        /// </summary>
        public override string type { get { return Enum.GetName(typeof(ContainerType), fieldType); } set { throw new NotImplementedException(); } }
        public override string description { get; set; }
        public string name { get; set; }
        public List<ISchema> schema { get; set; }
    }
}
