using CYNOVIK.Libraries.Service.Helpers;
using CYNOVIK.Libraries.Model.AutoFields;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using System.Collections.Generic;
using CYNOVIK.MonitorAgent.WindowsServices.Models;
using Newtonsoft.Json;
namespace CYNOVIK.MonitorAgent.WindowsServices.Helpers
{
    #region ScheJsonHelper

    /// <summary>
    /// Json Helper that will create our Schema for AutoFields
    /// 
    /// To create a Dynamic Repeat: Use SchemaContainers from CYNOVIK.Libraries.Model.AutoFields with ContainerType RepeatedDisplayContainer
    /// Use SchemaContainers.AddSchemaInContainer.  This is just like a object that can contain other schema objects, so you can repeat by this object,
    /// e.g. a Server object and then have a list of server objects.
    /// </summary>
    public static class SchemaJsonHelper
    {
        /// <summary>
        /// Creates our schema.json file for the Agent 
        /// </summary>
        /// <returns>The schema serialized as a JSON string</returns>
        public static string GetSchema()
        {
            AutoFieldsContainer settings = new AutoFieldsContainer();
            // Values are left null so the JSON carries only the form layout.
            settings.values = null;
            settings.schema = new List<ISchema>();

            // The Server passed last is the template for each new row: empty Name and Address,
            // with Ping and both Include flags set to true.
            SchemaRepeat SRServers = new SchemaRepeat("Servers", "Servers", "Servers the Agent is monitoring the services status on", RepeatServersSchema(),
                new Server { Name = string.Empty, Address = string.Empty, Ping = true, IncludeDisabledServices = true, IncludeManualServices = true, });

            // Tabbed container: the Servers list and the general settings appear on separate tabs,
            // in the order they are added.
            var containers = new SchemaContainers(ContainerType.tab);

            containers.AddSchemaInContainer("tabServers", "Servers", SRServers);
            containers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            settings.AddSchema(containers);

            var asdf = JsonConvert.SerializeObject(settings);
            return asdf;
            
        }

        /// <summary>
        /// Returns your Settings. 
        /// </summary>
        /// <returns>Returns your settings as a list of schema objects to pass in SchemaContainers.AddSchemaInContainer()</returns>
        private static List<ISchema> GetSettings()
        {
            //Schema for the Settings are created here
            var settingsTab = new List<ISchema>();
            // Environment is required, so the form cannot be saved while it is empty.
            settingsTab.Add(new SchemaInputAttrMsgs("Environment", FieldType.text, "Environment", "The Environment (Test/Prod/QA)"
                    ,
                    new AttrRequierd { required = true },
                    new MsgsRequierd
                    {
                        required = "Environment is required"
                    }));
            settingsTab.Add(new SchemaCheckbox("Debug", "Debug", "Whether the agent should write debug information to the log file"
                ));
            return settingsTab;
        }

        /// <summary>
        /// Returns the objects that should be contained within the Server role/Owner (i.e. this is repeated).
        /// </summary>
        /// <returns>Returns your schemas as a list of schema objects to pass in SchemaContainers.AddSchemaInContainer()</returns>
        private static List<ISchema> RepeatServersSchema()
        {
            // The repeated container holds the fields shown once for every server row.
            var repeat = new SchemaContainers(ContainerType.accordion);
            //Here we create the schema that is repeated for a server.
            var servers = new List<ISchema>();
            // The "Name", "Address" and checkbox keys must match the Server property names, since
            // the default row and the saved values are bound by these names.
            servers.Add(new SchemaInputAttrMsgs("Name", FieldType.text, "Display name", "Display name is used to create the Application within the Monitor Views. A change of this property requires an update of Monitor Views for this server."
                , new AttrRequierd { required = true },
                    new MsgsRequierd
                    {
                        required = "Display name is required"
                    }));
            servers.Add(new SchemaInputAttrMsgs("Address", FieldType.text, "Host name or IP-address", "The host name or IP-address of the Windows Server on which to monitor the available Windows services."
                , new AttrRequierd { required = true },
                    new MsgsRequierd
                    {
                        required = "Host name or IP-address is required"
                    }));
            servers.Add(new SchemaCheckbox("IncludeDisabledServices", "Include Disabled Services", "If the Agent should return disabled services in the response."));
            servers.Add(new SchemaCheckbox("IncludeManualServices", "Include Manual Services", "If the Agent should return manual services in the response."));
            servers.Add(new SchemaCheckbox("Ping", "Use Ping for Alive check", "Check alive status for the server using ping (ICMP) before trying to fetch services."));
            // The {{...}} title is a template: $index points at the current Servers entry, so each
            // repeated section is labelled with that server's Name, and it must match the
            // "Servers" key used for the SchemaRepeat.
            repeat.AddSchemaInContainer("acServer", "Server: {{$AutoField.this.Servers[$index].Name}}", servers);
            // The repeat container is wrapped in a list because SchemaRepeat takes a list of
            // schemas.
            return new List<ISchema> { repeat };
        }

        /// <summary>
        /// Extended method to add a SchemaContainers or other ISchema object to your schema container.
        /// </summary>
        /// <param name="container">AutoFieldsContainer instance to add the schema to</param>
        /// <param name="schema">ISchema object i.e. SchemaInputAttrMsgs.</param>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            // Needs schema to be non-null; GetSchema assigns it before the first call.
            container.schema.Add(schema);
        }
    }

    #endregion
}
