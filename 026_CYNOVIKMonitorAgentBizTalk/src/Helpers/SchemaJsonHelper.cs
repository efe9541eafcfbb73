/*
 * Builds the agent's configuration form as a JSON schema string. GetSchema assembles one GlobalTab
 * container that holds two tabs. The BizTalk tab has a detailed-description flag, a connection
 * string, a suspended-instance cap and two repeatable regex filter lists. The Settings tab has the
 * environment and a debug flag. The whole AutoFieldsContainer is then serialized with
 * Newtonsoft.Json. RepeatFilterSchema supplies the single required Filter field that each repeated
 * filter entry is made of, and the private AddSchema extension appends to the container's schema
 * list.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.AutoFields;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    /// <summary>
    /// Holds schema to json helper 
    /// </summary>
    public static class SchemaJsonHelper
    {
        /// <summary>
        /// Gets schema and serializes to JSON
        /// </summary>
        /// <returns></returns>
        public static string GetSchema()
        {
            // The schema list must be created here because AddSchema appends to it directly; if it
            // were left null, container.AddSchema would throw a NullReferenceException.
            var container = new AutoFieldsContainer { schema = new List<ISchema>() };

            //Add a new container to keep Setting schema
            var settingsContainer = new SchemaContainers(ContainerType.GlobalTab);

            //Setting list
            var settingList = new List<ISchema>
            {
                //Input Field : Environment
                new SchemaInputAttrMsgs("Environment", FieldType.String, "Environment",
                    "The Environment (Test/Prod/QA)", new AttrRequierd { required = true },
                    new MsgsRequierd { required = "Environment is required" }),

                //Input Field : Debug
                new SchemaCheckbox("Debug", "Debug",
                    "Whether the agent should write debug information to the log file")
            };

            //Add a new container to keep BizTalk tab
            var bizTalkList = new List<ISchema>
            {
                //Input Field : UseDetailedDescription
                new SchemaCheckbox("UseDetailedDescription", "Detailed Description",
                    "Whether the agent should add detailed description to resources this increases the amount of data sent"),

                //Input Field : ConnectionString
                new SchemaInputAttrMsgs("ConnectionString", FieldType.String, "Connection String",
                    "Connection String to the BizTalk management database (BizTalkMgmtDb)",
                    new AttrRequierd { required = true }, new MsgsRequierd { required = "Connection String is required" }),

                //Input Field : MaxSuspendedInstancesToReturn
                new SchemaInputAttrMsgs("MaxSuspendedInstancesToReturn", FieldType.Int, "Max number of suspended instances to return per BizTalk Application",
                    "Determines the maximum number of suspended messages to return. 30 is recommended setting. Higher values may cause timeouts and excessive use of resources. (min=1, max=1000)",
                    new AttrRequierdMaxMin { required = true, max = 1000, min = 1 }, new MsgsRequierd { required = "Max number of suspended instances to return is required" }),

                //Input Field : ApplicationFilters (RegEx)
                new SchemaRepeat("ApplicationFilters", "BizTalk Application(s) filter",
                    "Whether the agent should exclude all Resources that belongs to Applications that have a matching name with RegEx",
                    RepeatFilterSchema(), new BizTalkFilter { Filter = string.Empty }),

                //Input Field : ResourceFilters (RegEx)
                new SchemaRepeat("ResourceFilters", "BizTalk Resoures(s) filter",
                    "Whether the agent should exclude all Resources that have a matching name with RegEx",
                    RepeatFilterSchema(), new BizTalkFilter { Filter = string.Empty })
            };

            // Both tabs go into the same GlobalTab container, the BizTalk tab first and the
            // Settings tab second; each call takes a tab id, a caption and the field list built
            // above.
            settingsContainer.AddSchemaInContainer("tabBizTalk", "BizTalk", bizTalkList);
            settingsContainer.AddSchemaInContainer("tabSettings", "Settings", settingList);

            //Add containers to container.schema
            container.AddSchema(settingsContainer);

            // Only the top-level container is serialized, so the tabs and fields reach the JSON
            // only through container.schema. For example, the suspended-instance field carries
            // required = true, min = 1 and max = 1000.
            return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// Define the schema of the repeat fields
        /// </summary>
        /// <returns></returns>
        private static List<ISchema> RepeatFilterSchema()
        {
            // A new list is built on every call, so ApplicationFilters and ResourceFilters each
            // get their own list instead of sharing one.
            var patternList = new List<ISchema>
            {
                new SchemaInputAttrMsgs("Filter", FieldType.String, "Filter expression", "",
                    new AttrRequierd { required = true },
                    new MsgsRequierd { required = "Filter is required" })
            };

            return patternList;
        }

        /// <summary>
        /// Private extension on AutoFieldsContainer that GetSchema uses to add a top-level
        /// container. It does no null or duplicate check, so adding the same schema twice adds it
        /// twice.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
