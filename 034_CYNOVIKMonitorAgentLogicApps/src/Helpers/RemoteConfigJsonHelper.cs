/*
 * Builds the JSON description of the agent's configuration form as an AutoFieldsContainer,
 * serialized with Json.NET. GetSchema is the only public entry point: it creates a tab container,
 * puts a repeatable subscription section in one tab and the general settings in another, then
 * appends that container to the root schema list. The subscription item nests a repeatable
 * resource-group section, so the form holds a list inside a list. The private helpers return fresh
 * schema lists each time and share no state, so every call builds a new object graph.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.LogicApps.Helpers
{
    public static class RemoteConfigJsonHelper
    {

        public static string GetSchema()
        {
            var autoFields = new AutoFieldsContainer();
            // The culture select in GetSettings reads its options from
            // $AutoField.values.CultureInfoList, which resolves against the object set here.
            autoFields.values = new LogicAppsStaticValues();
            // The list must exist before AddSchema runs, because that extension calls Add on it
            // directly.
            autoFields.schema = new List<ISchema>();


            SchemaContainers tabSubscriptions = new SchemaContainers(ContainerType.tabs);
            // The last argument is the default for a new subscription: logging and monitoring
            // enabled, log agent id 5 and an empty resource group list.
            SchemaRepeat repeatSubscriptions = new SchemaRepeat
            (
                "Subscriptions",
                "Subscriptions",
                "Subscriptions are the places the Azure subscriptions where the Agent is looking for Logic Apps to Log from and Monitor",
                RepeatSubscriptionsSchema(),
                new SubscriptionSettings()
                {
                    Name = "Name",
                    Log = new LogSettings() {Enabled = true, LogAgentId = 5},
                    Monitor = new MonitorSettings() {Enabled = true},
                    ResourceGroups = new List<ResourceGroupSettings>()
                }
            );

            // Each call adds a tab with an id and a visible title; the subscription repeat goes in
            // as a single schema, while the settings go in as a list.
            tabSubscriptions.AddSchemaInContainer("tabSubscriptions", "Subscriptions", repeatSubscriptions);

            tabSubscriptions.AddSchemaInContainer("tabSettings", "Settings", GetSettings());


            autoFields.AddSchema(tabSubscriptions);



            return JsonConvert.SerializeObject(autoFields);
        }



        /// <summary>
        /// Returns a one-element list, an accordion holding every field of one subscription, used
        /// as the item schema of the Subscriptions repeat.
        /// </summary>
        private static List<ISchema> RepeatSubscriptionsSchema()
        {

            SchemaContainers container = new SchemaContainers(ContainerType.accordion);

            List<ISchema> schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.text, "Name", "The display name for the configuration",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Name is required" }
            ));
            schemas.Add(new SchemaInputAttrMsgs("SubscriptionId", FieldType.text, "Subscription Id", "Id of the Azure Subscription",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Subscription Id is required" }
            ));
            schemas.Add(new SchemaInputAttrMsgs("TenantId", FieldType.text, "Tenant Id", "Id of the Azure AD where to authenticate against",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Tenant Id is required" }
            ));
            schemas.Add(new SchemaInputAttrMsgs("ClientId", FieldType.text, "Client Id", "Id of client",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Client Id is required" }
            ));
            // Only the secret uses the password field type; the other identifier fields are plain
            // text.
            schemas.Add(new SchemaInputAttrMsgs("ClientSecret", FieldType.password, "Client Secret", "Secret for the client",
                new AttributeRequierd() { required = true, },
                new MessageRequierd() { required = "Client Secret is required" }
            ));
            // Dotted names such as Log.Enabled address the nested Log and Monitor objects of the
            // default SubscriptionSettings item.
            schemas.Add(new SchemaCheckbox("Log.Enabled", "Enable logging", "When enabled, the Logic App runs will be logged to Integration Manager"));
            schemas.Add(new SchemaInputAttrMsgs("Log.LogAPI", FieldType.text, "LogAPI URI", "The LogAPI URI like (http://localhost/IM/LogAPI/)",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "LogAPI URI is required" }
            ));
            schemas.Add(new SchemaInputAttrMsgs("Log.LogAgentId", FieldType.number, "Log Agent Value Id", "A unique id for this log agent",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Log Agent Value Id is required" }
            ));
            schemas.Add(new SchemaCheckbox("Monitor.Enabled", "Enable monitoring", "When enabled, the Logic Apps will be monitored"));

            // Resource groups repeat inside each subscription, and a new group starts with an
            // empty Name that the required Name field then asks the user to fill.
            SchemaRepeat repeatResourceGroups = new SchemaRepeat
            (
                "ResourceGroups",
                "Resource Groups",
                "",
                RepeatResourceGroupsSchema(),
                new ResourceGroupSettings { Name = "" }
            );

            schemas.Add(repeatResourceGroups);

            // The title embeds the Name of the subscription at $index, so each accordion panel is
            // labelled with its own entry.
            container.AddSchemaInContainer("accordionAzureSubscriptions", "Azure subscription : {{$AutoField.this.Subscriptions[$index].Name}}", schemas);

            var containers = new List<ISchema>();

            containers.Add(container);

            return containers;
        }

        /// <summary>
        /// Item schema for one resource group, holding a single required Name field.
        /// </summary>
        private static List<ISchema> RepeatResourceGroupsSchema()
        {
            List<ISchema> schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.text, "Resource Group", "Name of the Azure resource group to monitor",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Name is required" }
            ));

            return schemas;
        }

        /// <summary>
        /// Fields for the Settings tab; they sit outside the subscription repeat, so they appear
        /// once for the whole agent.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            List<ISchema> schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs("Environment", FieldType.text, "Environment", "The Environment (Test/Prod/QA)",
                new AttributeRequierd() { required = true },
                new MessageRequierd() { required = "Environment is required" }
            ));
            schemas.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));
            // No fixed option list is given; the last argument is an expression that takes each
            // key of CultureInfoList as the option value.
            schemas.Add(new SchemaSelect(
                "CultureInfo",
                "Culture Information",
                "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times",
                "(key) as value for (key,value) in $AutoField.values.CultureInfoList")
             );

            return schemas;
        }

        /// <summary>
        /// Private extension used only by GetSchema to append to the root schema list.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
