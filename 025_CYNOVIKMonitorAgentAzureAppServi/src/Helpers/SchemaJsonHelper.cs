/*
 * Builds the agent's configuration form schema as a JSON string: a tab container with a Web Jobs
 * tab and a Settings tab. GetSchema is the public entry point. It calls
 * RepeatResourceGroupsSchema, which calls GetWebJobTriggerdSchema and GetWebJobsContinuousSchema,
 * and GetWebJobTriggerdSchema calls RepeatSpecificWebJobsSchema, so the result nests a repeat of
 * subscriptions that holds a repeat of specific web jobs. Field keys inside a repeat are paths
 * relative to the repeated item, and header titles carry {{...}} placeholders that index those
 * items. Nothing is cached: every call builds new objects and serializes them with
 * Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;
using Newtonsoft.Json;
using AutoFields = VALRITO.Models.Generic.AutoFields;


namespace CYNOVIK.MonitorAgent.AzureAppServices.Helpers
{
    /// <summary>
    /// Holds no state: every member is static and builds fresh objects on each call.
    /// </summary>
    public static class SchemaJsonHelper
    {
        /// <summary>
        /// Returns the schema tree and its static values as one JSON document. The calls below add
        /// the Web Jobs tab before the Settings tab.
        /// </summary>
        public static string GetSchema()
        {
            AutoFieldsContainer autoFieldsContainer = new AutoFieldsContainer();
            // The CultureInfo select in GetSettings takes its options from
            // $AutoField.values.CultureInfoList, which points at the object assigned here.
            autoFieldsContainer.values = new AzureAppServicesStaticValues();
            // The list has to exist before AddSchema runs, because AddSchema appends to it without
            // a null check.
            autoFieldsContainer.schema = new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>();
            
            // Top-level container of Tab type. Each AddSchemaInContainer call passes a tab key, a
            // title and that tab's list of schemas.
            SchemaContainers schemaContainers = new SchemaContainers(AutoFields.Types.ContainerType.Tab);
            
            //WebJobs lets us add the Subscriptions as well as resource Groups and their settings.
            schemaContainers.AddSchemaInContainer("tabWebJobs", "Web Jobs",  new SchemaRepeat(
                    "Subscriptions",
                    "Resource Groups",
                    "Resource Groups are logical containers in Azure where the Agent are looking for Resources to monitor",
                    RepeatResourceGroupsSchema(),
                    new Models.Subscription()
                    {
                        SubscriptionId = "",
                        ResourceGroup = "",
                        TenantId = "",
                        ClientId ="",
                        ClientSecret = "",
                        WebJobsContinuous = new Models.Settings.WebJobsContinuouSettings()
                        {
                            Enabled = true
                        },
                        WebJobsTriggered = new Models.Settings.WebJobTriggeredSettings()
                        {
                            Enabled = true,
                            SpecificWebJobs = new List<Models.Settings.WebJobTriggeredSettingsSpecific>(),
                            DurationError = -1,
                            DurationWarning = -1,
                            ErrorTimeSpan = "2.00:00:00",
                            WarningTimeSpan = "1.00:00:00"
                        }
                    })
            );

            // Settings sit outside the Subscriptions repeat, so they appear once for the whole
            // agent rather than once per subscription.
            schemaContainers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            //Add container to schema
            autoFieldsContainer.AddSchema(schemaContainers);
            
            //Serialize and return
            return JsonConvert.SerializeObject(autoFieldsContainer);
        }

        /// <summary>
        /// This is our repeat schema.
        ///  Place in it what ever is need to repeat to have it repeated
        /// </summary>
        /// <returns></returns>
        private static List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> RepeatResourceGroupsSchema()
        {
            
            // The returned list is the template for one Subscriptions item: an accordion whose
            // single section holds the tabs for triggered and continuous web jobs.
            SchemaContainers schemaContainers = new SchemaContainers(AutoFields.Types.ContainerType.Accordion);

            SchemaContainers tabs = new SchemaContainers(AutoFields.Types.ContainerType.Tab);
            
            //Web Job Triggered
            tabs.AddSchemaInContainer("tabWebJobsTriggered", "Web Jobs - Triggered", GetWebJobTriggerdSchema());

            tabs.AddSchemaInContainer("tabWebJobsContinuous", "Web Jobs - Continuous", GetWebJobsContinuousSchema());

            // AddSchemaInContainer takes a list of schemas, so the single tab container is wrapped
            // in a one-item list.
            List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> jobsSchemas = new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>();
            jobsSchemas.Add(tabs);
            
            
            // The title indexes Subscriptions with $index, so each repeated entry's header reads
            // that entry's own ResourceGroup value.
            schemaContainers.AddSchemaInContainer("accordionServer",
                "Resource Group: {{$AutoField.this.Subscriptions[$index].ResourceGroup}}", jobsSchemas);

            return new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>()
            {
                schemaContainers
            };
        }


        /// <summary>
        /// A single checkbox bound to WebJobsContinuous.Enabled of the current Subscriptions item.
        /// The Subscription template in GetSchema sets it to true.
        /// </summary>
        private static List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> GetWebJobsContinuousSchema()
        {
            return new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>()
            {

                new SchemaInputAttrMsgs(
                    "WebJobsContinuous.Enabled",
                    AutoFields.Types.FieldType.Checkbox,
                    "Enable Continuous Web Jobs",
                    "When checked Continuous Web Jobs under this Resource group will be monitored")
            };
        }

        /// <summary>
        /// Builds the Triggered tab: an Enabled checkbox, four thresholds under WebJobsTriggered,
        /// and a nested repeat of per-job entries. The keys match the WebJobsTriggered property of
        /// the Subscription template in GetSchema.
        /// </summary>
        private static List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> GetWebJobTriggerdSchema()
        {
            List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> webJobsTriggerd =
                new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>();

            webJobsTriggerd.Add(new SchemaInputAttrMsgs(
                "WebJobsTriggered.Enabled",
                AutoFields.Types.FieldType.Checkbox,
                "Enable Triggered Web Jobs",
                "When checked Triggered Web Jobs under this Resource group will be monitored"));

            // Each of the four threshold fields passes the same key, WebJobsTriggered.Enabled, to
            // AttrShowRequierdOnCheckbox. The template default here is 1.00:00:00, which is one
            // day in the days.hours:minutes:seconds format.
            webJobsTriggerd.Add(new SchemaInputAttrMsgs(
                "WebJobsTriggered.WarningTimeSpan",
                AutoFields.Types.FieldType.Text,
                "Warning Time Span",
                "The longest allowed timespan for warning on last run in general format (days.hours:minutes:seconds e.g 7.12:30:59)",
                new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                new MessageRequierd()
                {
                    required = "Warning Time Span"
                }));

            // The template default is 2.00:00:00, which is two days, twice the warning default.
            webJobsTriggerd.Add(new SchemaInputAttrMsgs(
                "WebJobsTriggered.ErrorTimeSpan",
                AutoFields.Types.FieldType.Text,
                "Error Time Span",
                "The longest allowed timespan for error on last run in general format (days.hours:minutes:seconds e.g 7.12:30:59)",
                new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                new MessageRequierd()
                {
                    required = "Error Time Span"
                }));

            // The template default is -1, which the help text says disables the check, so duration
            // checks start switched off for a new subscription.
            webJobsTriggerd.Add(new SchemaInputAttrMsgs(
                "WebJobsTriggered.DurationWarning",
                AutoFields.Types.FieldType.Numberic,
                "Duration Warning",
                "The longest allowed run duration for Web Job in seconds (set value -1 to disable this check)",
                new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                new MessageRequierd()
                {
                    required = "Duration Warning"
                }));

            webJobsTriggerd.Add(new SchemaInputAttrMsgs(
                "WebJobsTriggered.DurationError",
                AutoFields.Types.FieldType.Numberic,
                "Duration Error",
                "The longest allowed run duration for Web Job in seconds (set value -1 to disable this check)",
                new AttrShowRequierdOnCheckbox("WebJobsTriggered.Enabled"),
                new MessageRequierd()
                {
                    required = "Duration Error"
                }));
            
            // A second-level repeat whose key points at the list that the Subscription template
            // initializes empty, so a new subscription starts with no specific jobs. Each added
            // job starts from the default object below: a warning after 0.00:05:00 (five minutes),
            // an error after 0.00:10:00 (ten minutes), and both duration checks at -1.
            SchemaRepeat repeat1 = new SchemaRepeat(
                "WebJobsTriggered.SpecificWebJobs",
                "Specific Web Jobs",
                "",
                RepeatSpecificWebJobsSchema(),
                new Models.Settings.WebJobTriggeredSettingsSpecific()
                {
                    ErrorTimeSpan = "0.00:10:00",
                    WarningTimeSpan = "0.00:05:00",
                    DurationError = -1,
                    DurationWarning = -1,
                    Name = ""
                });
            
            // The repeat is added last, after the four threshold fields.
            webJobsTriggerd.Add(repeat1);
            return webJobsTriggerd;
        }
        

        /// <summary>
        /// This is our second repeat schema.
        /// You need this if you have multi layer repeat functionality.
        ///  Place in it what ever is need to repeat to have it repeated
        /// </summary>
        /// <returns></returns>
        private static List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> RepeatSpecificWebJobsSchema()
        {

            // Template for one SpecificWebJobs item. Keys such as WebSite and Name are relative to
            // that item, not to the enclosing subscription.
            List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> repeatSchemas =
                new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>();
            
            // Every field in this template uses AttributeRequierd with required = true instead of
            // the checkbox-linked attribute used at subscription level.
            repeatSchemas.Add(new SchemaInputAttrMsgs(
                "WebSite",
                AutoFields.Types.FieldType.Text,
                "Web Site Name",
                "The name of the website where this specific web job is running",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Web Site Name is required"
                }));
            
            // The accordion header below reads this Name key, so an empty name leaves the header
            // without a job name.
            repeatSchemas.Add(new SchemaInputAttrMsgs(
                "Name",
                AutoFields.Types.FieldType.Text,
                "Web Job Name",
                "The name of the specific web job",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Web Job Name is required"
                }));
            
            // The default item in GetWebJobTriggerdSchema sets this to 0.00:05:00.
            repeatSchemas.Add(new SchemaInputAttrMsgs(
                "WarningTimeSpan",
                AutoFields.Types.FieldType.Text,
                "Warning Time Span",
                "The longest allowed timespan for last run (days.hours:minutes:seconds e.g 7.12:30:59)",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Warning Time Span"
                }));
            
            repeatSchemas.Add(new SchemaInputAttrMsgs(
                "ErrorTimeSpan",
                AutoFields.Types.FieldType.Text,
                "Error Time Span",
                "The longest allowed timespan for last run (days.hours:minutes:seconds e.g 7.12:30:59)",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Error Time Span"
                }));
            
            // Keyed DurationWarning to match the property that the default item sets to -1.
            repeatSchemas.Add(new SchemaInputAttrMsgs(
                "DurationWarning",
                AutoFields.Types.FieldType.Text,
                "Duration Warning",
                "The longest allowed duration for Web Job in seconds (set value -1 to disable this check)",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Duration Warning"
                }));
            
            repeatSchemas.Add(new SchemaInputAttrMsgs(
                "DurationError",
                AutoFields.Types.FieldType.Text,
                "Duration Error",
                "The longest allowed duration for Web Job in seconds (set value -1 to disable this check)",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Duration Error"
                }));
            
            
            // Uses the same Accordion container type as the resource group level, giving each job
            // its own section.
            SchemaContainers schemaContainers = new SchemaContainers(AutoFields.Types.ContainerType.Accordion);
            // Two indices are needed at this depth. $parent.$index selects the enclosing
            // Subscriptions item and $index selects the job within it. For example, the second job
            // of the first subscription reads
            // Subscriptions[0].WebJobsTriggered.SpecificWebJobs[1].Name.
            schemaContainers.AddSchemaInContainer("accordionsSpecificJobs",
                "Web Job: {{$AutoField.this.Subscriptions[$parent.$index].WebJobsTriggered.SpecificWebJobs[$index].Name}}",
                repeatSchemas);
            
            // Returned as a one-item list because SchemaRepeat in GetWebJobTriggerdSchema takes a
            // list of schemas.
            return new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>()
            {
                schemaContainers
            };
        }

        /// <summary>
        /// This method contains basic options presented to the user at the MA UI 
        /// </summary>
        /// <returns></returns>
        private static List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema> GetSettings()
        {
            var settings = new List<VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema>();

            // Required text field. The help text lists Test, Prod and QA as examples, but the
            // field does not restrict the value to those.
            settings.Add(new SchemaInputAttrMsgs(
                "Environment",
                AutoFields.Types.FieldType.Text,
                "Environment",
                "The Environment (Test/Prod/QA)",
                new AttributeRequierd()
                {
                    required = true
                },
                new MessageRequierd()
                {
                    required = "Environment is required"
                }));

            // SchemaCheckbox takes only a key, a title and help text. No attribute or message is
            // passed, so the field is not marked required.
            settings.Add(new SchemaCheckbox(
                "Debug",
                "Debug",
                "Whether the agent should write debug information to the log file"));

            // The last argument is an options expression: for each (key,value) pair in
            // CultureInfoList, the key becomes the option value.
            settings.Add(new SchemaSelect(
                "CultureInfo",
                "Culture Information",
                "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times",
                "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));
            
            return settings;
        }

        /// <summary>
        /// Private extension called only from GetSchema. It appends without checking for null or
        /// duplicates, so adding the same schema twice puts it in the list twice.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, VALRITO.Models.Generic.AutoFields.Schemas.Interfaces.ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
