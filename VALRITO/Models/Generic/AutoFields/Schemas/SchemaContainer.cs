using System.Collections.Generic;
using Newtonsoft.Json;
using VALRITO.Models.Generic.AutoFields.Containers.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// One tab, accordion section or field group of a SchemaContainers group. name is its heading,
    /// which may hold client-side expressions such as {{$AutoField.this.Brokers[$index].Name}}.
    /// </summary>
    public class SchemaContainer : Schema, ISchemaContainer
    {
        public SchemaContainer(string property, string name, ContainerType containerType)
        {
            this.property = property;
            this.name = name;
            this.containerType = containerType;
            this.schema = new List<ISchema>();
        }

        [JsonIgnore]
        public ContainerType containerType { get; private set; }

        public string name { get; set; }

        public List<ISchema> schema { get; set; }

        protected override string TypeName
        {
            get { return SchemaContainers.TypeText(containerType); }
        }
    }
}
