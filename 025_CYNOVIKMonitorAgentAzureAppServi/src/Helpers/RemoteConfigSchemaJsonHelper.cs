/*
 * Builds the remote configuration form definition and returns it as JSON. GetSchema creates a
 * container whose values carry the culture list and whose schema holds one tab set with two tabs:
 * a repeating subscription section and a general settings section. RepeatResourceGroupsSchema
 * builds the repeating section from accordions and a nested tab set, which the triggered and
 * continuous builders fill. The triggered builder adds its own repeat of per-job overrides. The
 * subscription field keys are property paths on Subscription and its settings classes, so renaming
 * one of those properties means changing the matching key string here.
 */
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.MonitorAgent.AzureAppServices.Models;
using CYNOVIK.MonitorAgent.AzureAppServices.Models.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Helpers
{
    public static class RemoteConfigSchemaJsonHelper
    {
        /// <summary>
        /// Each call builds a fresh object graph, which re-enumerates all cultures through
        /// AzureAppServicesStaticValues, and then serializes it.
        /// </summary>
        public static string GetSchema()
        {
            // values is serialized alongside schema, so CultureInfoList appears in the JSON where
            // the CultureInfo select expression reads it.
            var container = new AutoFieldsContainer
            {
                values = new AzureAppServicesStaticValues(),
                schema = new List<ISchema>()
            };

            var schemaContainer = new SchemaContainers(ContainerType.Tabs);

            #region Web Jobs Tab

            // Template for each new repeat item: empty identifiers and credentials, and both web
            // job kinds enabled. Duration checks are off (-1). The triggered thresholds are one
            // day for warning and two days for error, written as days.hours:minutes:seconds
            // strings.
            var repeatTemplate = new Subscription
            {
                SubscriptionId = "",
                ResourceGroup = "",
                TenantId = "",
                ClientId = "",
                ClientSecret = "",
                WebJobsContinuous = new WebJobsContinuouSettings() { Enabled = true },
                WebJobsTriggered = new WebJobTriggeredSettings()
                {
                    Enabled = true,
                    SpecificWebJobs = new List<WebJobTriggeredSettingsSpecific>(),
                    DurationError = -1,
                    DurationWarning = -1,
                    ErrorTimeSpan = "2.00:00:00",
                    WarningTimeSpan = "1.00:00:00"
                }
            };

            // The repeat key Subscriptions is the collection path that the accordion header
            // expression indexes with $index.
            var repeatSchema = new SchemaRepeat("Subscriptions", "Resource Groups", "Resource Groups are logical containers in Azure where the Agent are looking for Resources to monitor",
                RepeatResourceGroupsSchema(), repeatTemplate);

            schemaContainer.AddSchemaInContainer("tabWebJobs", "Web Jobs", repeatSchema);

            #endregion Web Jobs Tab

            #region Settings Tab

            schemaContainer.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            
            #endregion Settings Tab

            // AddSchema is the private extension below. The tab set is the only top-level schema
            // entry.
            container.AddSchema(schemaContainer);

            return JsonConvert.SerializeObject(container);
        }

        #region Web Jobs Tab

        /// <summary>
        /// Returns a list holding one accordion container. Each repeated item shows five credential
        /// fields, followed by a nested tab set for triggered and continuous settings.
        /// </summary>
        private static List<ISchema> RepeatResourceGroupsSchema()
        {
            var schemaContainer = new SchemaContainers(ContainerType.Accordions);

            #region Web Jobs Tab

            var subSchemaContainer = new SchemaContainers(ContainerType.Tabs);
            subSchemaContainer.AddSchemaInContainer("tabWebJobsTriggered", "Web Jobs - Triggered", GetWebJobTriggerdSchema());
            subSchemaContainer.AddSchemaInContainer("tabWebJobsContinuous", "Web Jobs - Continuous", GetWebJobsContinuousSchema());

            #endregion

            // These keys are relative to the current repeat item and match Subscription property
            // names, such as SubscriptionId and ResourceGroup.
            var schemaListServer = new List<ISchema>
            {
                new SchemaInputAttrMsgs("SubscriptionId", FieldType.Text, "SubscriptionId", "The SubscriptionId for the Azure subscription where to get Web Jobs from",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "SubscriptionId is required" }),
                    
                new SchemaInputAttrMsgs("ResourceGroup", FieldType.Text, "Resource Group", "Name of the Resource Group within the Subscription",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Resource Group is required" }),
                    
                new SchemaInputAttrMsgs("TenantId", FieldType.Text, "TenantId", "TenantId for the Azure AD",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "TenantId is required" }),
                    
                new SchemaInputAttrMsgs("ClientId", FieldType.Text, "ClientId", "ClientId is the user id to verify against the Azure AD",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "ClientId is required" }),
                    
                new SchemaInputAttrMsgs("ClientSecret", FieldType.Password, "Client Secret", "Client Secret is the password to verify against the Azure AD",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Client Secret is required" }),

                subSchemaContainer
            };

            // The header template reads the ResourceGroup of the item at $index, so each accordion
            // is labelled with its own group name.
            schemaContainer.AddSchemaInContainer("accordionServer", "Resource Group: {{$AutoField.this.Subscriptions[$index].ResourceGroup}}", schemaListServer);

            var listOfSchemas = new List<ISchema>
            {
                schemaContainer
            };

            return listOfSchemas;
        }

        /// <summary>
        /// Has only the Enabled checkbox, with null attributes and messages, so it carries no
        /// validation.
        /// </summary>
        private static List<ISchema> GetWebJobsContinuousSchema()
        {
            var schemaListWebJobsContinuous = new List<ISchema>
            {
                new SchemaInputAttrMsgs("WebJobsContinuous.Enabled",FieldType.Checkbox,
                    "Enable Continuous Web Jobs", "When checked Continuous Web Jobs under this Resource group will be monitored",
                    null,
                    null)
            };

            return schemaListWebJobsContinuous;
        }

        /// <summary>
        /// Keys are dotted paths into Subscription.WebJobsTriggered. Each threshold field's
        /// attribute names the WebJobsTriggered.Enabled key, which ties that field to the checkbox.
        /// The final repeat seeds each new per-job override with a five-minute warning, a
        /// ten-minute error, and both duration checks off (-1).
        /// </summary>
        private static List<ISchema> GetWebJobTriggerdSchema()
        {
            var schemaListWebJobsTriggered = new List<ISchema>
            {
                new SchemaInputAttrMsgs("WebJobsTriggered.Enabled", FieldType.Checkbox, "Enable Triggered Web Jobs", "When checked Triggered Web Jobs under this Resource group will be monitored",
                    null,
                    null),

                new SchemaInputAttrMsgs("WebJobsTriggered.WarningTimeSpan", FieldType.Text,
                    "Warning Time Span", "The longest allowed timespan for warning on last run in general format (days.hours:minutes:seconds e.g 7.12:30:59)",
                    new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                    new MessageRequierd { required = "Warning Time Span" }),
                    
                new SchemaInputAttrMsgs("WebJobsTriggered.ErrorTimeSpan", FieldType.Text,
                    "Error Time Span", "The longest allowed timespan for error on last run in general format (days.hours:minutes:seconds e.g 7.12:30:59)",
                    new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                    new MessageRequierd { required = "Error Time Span" }),
                    
                new SchemaInputAttrMsgs("WebJobsTriggered.DurationWarning", FieldType.Number, "Duration Warning", "The longest allowed run duration for Web Job in seconds (set value -1 to disable this check)",
                    new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                    new MessageRequierd { required = "Duration Warning" }),
                    
                new SchemaInputAttrMsgs("WebJobsTriggered.DurationError", FieldType.Number, "Duration Error", "The longest allowed run duration for Web Job in seconds (set value -1 to disable this check)",
                    new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                    new MessageRequierd { required = "Duration Error" }),
                new SchemaRepeat("WebJobsTriggered.SpecificWebJobs", "Specific Web Jobs", "", RepeatSpecificWebJobsSchema(), new WebJobTriggeredSettingsSpecific() { ErrorTimeSpan = "0.00:10:00", WarningTimeSpan = "0.00:05:00", DurationError = -1, DurationWarning = -1, Name = "" })
            };

            return schemaListWebJobsTriggered;
        }

        /// <summary>
        /// Keys are relative to one SpecificWebJobs item and match WebJobTriggeredSettingsSpecific
        /// properties. Every field here is required unconditionally and is not tied to a checkbox.
        /// </summary>
        private static List<ISchema> RepeatSpecificWebJobsSchema()
        {
            var schemaListSpecificJobs = new List<ISchema>
            {
                new SchemaInputAttrMsgs("WebSite", FieldType.Text, "Web Site Name", "The name of the website where this specific web job is running",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Web Site Name is required" }),
                new SchemaInputAttrMsgs("Name", FieldType.Text, "Web Job Name", "The name of the specific web job",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Web Job Name is required" }),
                new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds e.g 7.12:30:59)",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Warning Time Span" }),
                new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds e.g 7.12:30:59)",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Error Time Span" }),
                new SchemaInputAttrMsgs("DurationWarning", FieldType.Text, "Duration Warning", "The longest allowed duration for Web Job in seconds (set value -1 to disable this check)",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Duration Warning" }),
                new SchemaInputAttrMsgs("DurationError", FieldType.Text, "Duration Error", "The longest allowed duration for Web Job in seconds (set value -1 to disable this check)",
                    new AttributeRequierd { required = true },
                    new MessageRequierd { required = "Duration Error" })
            };

            var containerWebJobsListIndividualSettings = new SchemaContainers(ContainerType.Accordions);
            // $parent.$index picks the outer subscription and $index picks the job inside it, so
            // each header shows that job's Name.
            containerWebJobsListIndividualSettings.AddSchemaInContainer("accordionsSpecificJobs", "Web Job: {{$AutoField.this.Subscriptions[$parent.$index].WebJobsTriggered.SpecificWebJobs[$index].Name}}", schemaListSpecificJobs);

            var listOfSchemas = new List<ISchema>
            {
                containerWebJobsListIndividualSettings
            };

            return listOfSchemas;
        }

        #endregion Web Jobs Tab

        #region Settings Tab

        /// <summary>
        /// The CultureInfo select iterates the key/value pairs of CultureInfoList using the
        /// expression (key) as value. It displays each label but stores the culture name: choosing
        /// the label ending in (sv-SE) saves sv-SE.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var schemaListSettings = new List<ISchema>
            {
                new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment", "The Environment (Test/Prod/QA)",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Environment is required" }),
                new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"),
                new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList")
            };

            return schemaListSettings;
        } 

        #endregion

        #region Extended AutoFields Class

        /// <summary>
        /// Appends to container.schema, so schema must already be initialized, as GetSchema does in
        /// its object initializer.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

        #endregion Extended AutoFields Class
    }
}
