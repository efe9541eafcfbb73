/*
 * Groups schemas into a set of tabs or accordion panels. The container type given to the
 * constructor decides, on every AddSchemaInContainer call, whether a SchemaTab or a SchemaAcordion
 * is created, filled with the given schemas and appended to containers. The type member then
 * serializes as "tab" or "accordion".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;

namespace CYNOVIK.Libraries.Model.AutoFields
{
    public class SchemaContainers : Schema
    {
        [JsonIgnore]
        public ContainerType containerType { get; set; }

        public SchemaContainers(ContainerType fieldType) 
        {
            this.property = "";
            this.containerType = fieldType;
            this.description = "";
            this.containers = new List<ISchemaContainer>();
        }

        public override string property { get; set; }
        public override string type { get { return Enum.GetName(typeof(ContainerType), containerType); } set { throw new NotImplementedException(); } }        
        public override string description { get; set; }                
        public List<ISchemaContainer> containers { get; set; }

        /// <summary>
        /// Wraps the single schema in a list and defers to the list overload.
        /// </summary>
        public void AddSchemaInContainer(string containerId, string containerName, ISchema schema) 
        {
            List<ISchema> schemas = new List<ISchema>();
            schemas.Add(schema);
            AddSchemaInContainer(containerId, containerName, schemas);
        }

        /// <summary>
        /// Each call appends a new container, even when containerId repeats. For a tab set,
        /// ("general", "General", [input]) adds a SchemaTab with property "general", name "General"
        /// and schema [input]. The schemas are copied into the new container's own list.
        /// </summary>
        public void AddSchemaInContainer(string containerId, string containerName, List<ISchema> schemas)
        {
            ISchemaContainer container = null;
            if (containerType == ContainerType.tab)
            {
                SchemaTab tab = new SchemaTab(containerId, containerName);
                tab.schema.AddRange(schemas);
                container = tab;
            }
            else if (containerType == ContainerType.accordion)
            {
                SchemaAcordion accordion = new SchemaAcordion(containerId, containerName);
                accordion.schema.AddRange(schemas);
                container = accordion;
            }
            else 
            {
                throw new Exception("Missing Container Type In Schema Containers AddSchemaInContainer method!");
            }

            if (container != null) 
            {
                containers.Add(container);
            }
        }
    }
}
