using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using VALRITO.Models.Generic.AutoFields.Containers.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;

namespace VALRITO.Models.Generic.AutoFields.Schemas
{
    /// <summary>
    /// A group of tabs, accordion sections or field groups; containerType decides which kind every
    /// added container becomes. property and description are written as "".
    /// </summary>
    public class SchemaContainers : Schema
    {
        public SchemaContainers(ContainerType containerType)
        {
            this.property = "";
            this.description = "";
            this.containerType = containerType;
            this.containers = new List<ISchemaContainer>();
        }

        [JsonIgnore]
        public ContainerType containerType { get; set; }

        public List<ISchemaContainer> containers { get; set; }

        protected override string TypeName
        {
            get { return TypeText(containerType); }
        }

        public void AddSchemaInContainer(string containerId, string containerName, ISchema schema)
        {
            AddSchemaInContainer(containerId, containerName, new List<ISchema> { schema });
        }

        /// <summary>
        /// Adds a new container with the schemas in the given order, even when containerId is
        /// already used.
        /// </summary>
        public void AddSchemaInContainer(string containerId, string containerName, List<ISchema> schemas)
        {
            var container = containerType == ContainerType.Accordion
                ? new SchemaAcordion(containerId, containerName)
                : new SchemaContainer(containerId, containerName, containerType);
            container.schema.AddRange(schemas);
            containers.Add(container);
        }

        /// <summary>
        /// The type text of a container kind: "tab", "accordion" or "fields".
        /// </summary>
        internal static string TypeText(ContainerType containerType)
        {
            switch (containerType)
            {
                case ContainerType.Tabs:
                    return "tab";
                case ContainerType.Accordion:
                    return "accordion";
                case ContainerType.Fields:
                    return "fields";
                default:
                    throw new ArgumentOutOfRangeException("containerType", containerType, "Missing container type in SchemaContainers.");
            }
        }
    }
}
