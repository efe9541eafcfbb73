/*
 * Builds the JSON description of the agent's remote configuration form. A container holds the
 * MuleStaticValues lists and one tab container with two tabs. The "Mules" tab repeats an accordion
 * entry with Name and Address fields for each server, and the "Settings" tab holds Environment,
 * Debug and CultureInfo. The field keys and the template expressions refer to each other, so a
 * renamed key must be changed in both places.
 */
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.MonitorAgent.Mule.Models.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.Mule.Helpers
{
    public static class RemoteConfigSchemaJsonHelper
    {
        public static string GetSchema()
        {
            // The schema list starts empty and is filled through the private AddSchema extension
            // below.
            var container = new AutoFieldsContainer {values = new MuleStaticValues(), schema = new List<ISchema>()};

            var tabs = new SchemaContainers(ContainerType.TAB_CONTAINER);
            // The MuleConfig passed last supplies sample Name and Address values for the repeated
            // entries.
            var repeaterMule = new SchemaRepeat("Mules", "Mules", "", RepeatResourceGroupsSchema(), new Models.Settings.MuleConfig
            {
                Name = "Name",
                Address = "http://localhost:8084/im/api"
            });

            // Tabs appear in the order they are added, with Mules first.
            tabs.AddSchemaInContainer("tabMules", "Mules", repeaterMule);
            tabs.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            container.AddSchema(tabs);

            // The values dictionary is serialized together with the schema, so the culture list
            // travels inside the same JSON.
            return JsonConvert.SerializeObject(container);
        }

        private static List<ISchema> RepeatResourceGroupsSchema()
        {
            var accordionMules = new SchemaContainers(ContainerType.ACCORDION_CONTAINER);

            // The title template reads Mules[$index].Name and Address, which must match the keys
            // defined in MuleSchema.
            accordionMules.AddSchemaInContainer("accordionServer", "Mule: {{$AutoField.this.Mules[$index].Name}} - {{$AutoField.this.Mules[$index].Address}}", MuleSchema());

            return new List<ISchema> {accordionMules};
        }

        private static List<ISchema> MuleSchema()
        {
            var schemas = new List<ISchema>();
            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.TEXTBOX, "Name", "The name of the source (for display)"
                    , new AttributeRequierd {required = true}
                    , new MessageRequierd {required = "Name is required"}));

            schemas.Add(new SchemaInputAttrMsgs("Address", FieldType.TEXTBOX, "Address", "The address to the IM Monitor Agent mule application"
                    , new AttributeRequierd { required = true }
                    , new MessageRequierd { required = "Address is required" }));

            return schemas;
        }

        private static List<ISchema> GetSettings()
        {
            var schemas = new List<ISchema>();
            schemas.Add(new SchemaInputAttrMsgs("Environment", FieldType.TEXTBOX, "Environment", "The Environment (Test/Prod/QA)"
                , new AttributeRequierd {required = true}
                , new MessageRequierd {required = "Environment is required"}));

            schemas.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));
            // The options expression reads $AutoField.values.CultureInfoList, which is the public
            // field name in MuleStaticValues, so renaming that field breaks this select.
            schemas.Add(new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));

            return schemas;
        }

        /// <summary>
        /// A private extension method, so it can only be called within this class.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
