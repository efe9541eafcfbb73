/*
 * Builds the JSON description of the agent's remote configuration form from AutoFields schema
 * objects and returns it as a string. GetSchema sets up a tab container with two tabs: a
 * repeatable list of Dynamics CRM entries, and a settings tab for top-level values. Each CRM entry
 * is laid out by the private builders as an accordion holding four tabs, which in turn contain
 * nested repeats for specific users, workflows and processing steps. Field keys are dotted paths
 * into the configuration model, such as "WorkflowOptions.Enabled". The template object given to
 * each repeat seeds the fields of a new item. Every call builds fresh objects, and the class keeps
 * no state between calls.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using Newtonsoft.Json;
using SchemaRepeat = VALRITO.Models.Generic.AutoFields.Schemas.SchemaRepeat;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Assembles the whole form and serializes it. The select expressions elsewhere in this
        /// class read their lookup lists from $AutoField.values, which is the object assigned to
        /// container.values here.
        /// </summary>
        public static string GetSchema()
        {
            var container = new AutoFieldsContainer();
            container.values = new LogFileEventsStaticValues();
            // The list must exist before AddSchema runs, because AddSchema appends to
            // container.schema directly and a null list would throw a NullReferenceException.
            container.schema = new List<ISchema>();

            var tabs = new SchemaContainers(ContainerType.Tabs);
            // The key "DynamicCRMOnlines" is repeated by hand in the header expressions built by
            // RepeatDynamicsCRMsSchema, RepeatInactiveUserSpecificsSchema and
            // RepeatWorkflowSpecificsSchema. Renaming it here means changing those strings too, or
            // the headers will read an empty path.
            var repeat = new SchemaRepeat("DynamicCRMOnlines", "Dynamics CRMs", "Dynamics CRMs are the sites the Microsoft Dynamics CRM the Monitor Agent is monitoring", RepeatDynamicsCRMsSchema(), DynamicsCRMModel());
            tabs.AddSchemaInContainer("tabGeneral", "Dynamics CRM", repeat);
            tabs.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            container.AddSchema(tabs);

            // Json.NET writes property names exactly as declared, so lowercase members such as
            // values, schema, ngShow and required appear in the JSON in that form.
            var json = JsonConvert.SerializeObject(container);
            return json;
        }

        /// <summary>
        /// Keys here have no prefix, so they bind to top-level configuration properties rather than
        /// to a CRM entry. The CultureInfo select uses an AngularJS ng-options comprehension over
        /// the key/value pairs of $AutoField.values.CultureInfoList, taking each key as the stored
        /// value.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var schema = new List<ISchema>
            {
                new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment", "The Environment (Test/Prod/QA)", new AttributeRequierd{required = true}, new MessageRequierd{required = "Environment is required"}),
                new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"),
                new SchemaInputAttrMsgs("MonitorAgentConnectionString", FieldType.Text, "Monitor Agent Database Connection String", "Connection String to the database where the Monitor Agent can store information (default is 'Server=localhost;Database=IM_MonitorAgent_DynamicsCRM;Integrated Security=SSPI;Connection Timeout=60')", new AttributeRequierd{required = true}, new MessageRequierd{required = "Connection String is required"}),
                new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times.", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"),
            };
            return schema;
        }

        /// <summary>
        /// Template copied into each new CRM entry. Credentials start as empty strings. The three
        /// specifics lists start empty, so a new entry shows no specific users, workflows or
        /// processing steps until some are added.
        /// </summary>
        private static DynamicsCRMObject DynamicsCRMModel()
        {
            var dynamics = new DynamicsCRMObject
            {
                Name = "Name",
                OrganizationUri = "https://[YOURNAME].api.crm4.dynamics.com",
                Username = "",
                Password = "",
                LicenseUsage = LicenseUsage.GetDefaults(),
                WorkflowOptions = WorkflowOptions.GetDefaults(),
                InactiveUserOptions = InactiveUserOptions.GetDefaults(),
                InactiveUserSpecifics = new List<SpecificUser>(),
                WorkflowSpecifics = new List<SpecificTime>(),
                ProcessingStepSpecifics = new List<SpecificTime>()
            };

            return dynamics;
        }

        /// <summary>
        /// Lays out one CRM entry as four tabs wrapped in a single accordion, so each entry in the
        /// outer repeat collapses under its own header.
        /// </summary>
        private static List<ISchema> RepeatDynamicsCRMsSchema()
        {
            var tabs = new SchemaContainers(ContainerType.Tabs);

            tabs.AddSchemaInContainer("tabWorkflows", "Workflows/Processing steps", WorkflowSettings());
            tabs.AddSchemaInContainer("tabUser", "User", InactiveUsersSettings());
            tabs.AddSchemaInContainer("tabLicese", "License", LicenseSettings());
            tabs.AddSchemaInContainer("tabConnection", "Connection", ConnectionSettings());

            var tabsSchema = new List<ISchema> { tabs };
            var accordions = new SchemaContainers(ContainerType.Accordions);
            // Inside the outer repeat, $index is the position of the current CRM entry. The header
            // therefore shows the Name entered on that entry's Connection tab, for example
            // DynamicCRMOnlines[2].Name for the third entry.
            accordions.AddSchemaInContainer("accordionWebService", "Dynamics CRM: {{$AutoField.this.DynamicCRMOnlines[$index].Name}}", tabsSchema);
            var schema = new List<ISchema>
            {
                accordions
            }; return schema;
        }

        /// <summary>
        /// The three time-span fields are tied to the Enabled checkbox through
        /// AttributeShowOnCheckbox. They are plain text fields in days.hours:minutes:seconds form,
        /// so 7.12:30:59 means 7 days, 12 hours, 30 minutes and 59 seconds. The list of specific
        /// users is appended after them.
        /// </summary>
        private static List<ISchema> InactiveUsersSettings()
        {
            var schema = new List<ISchema>
            {
                new SchemaCheckbox("InactiveUserOptions.Enabled", "Enabled monitoring of inactive users", "When enabled, the agent will monitor user logins in Dynamics CRM. This option is enabled by default"),
                new SchemaInputAttrMsgs("InactiveUserOptions.WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeShowOnCheckbox("InactiveUserOptions.Enabled"), new MessageRequierd{required = "Warning Time Span is required"}),
                new SchemaInputAttrMsgs("InactiveUserOptions.ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeShowOnCheckbox("InactiveUserOptions.Enabled"), new MessageRequierd{required = "Error Time Span is required"}),
                new SchemaInputAttrMsgs("InactiveUserOptions.HistoryTimeSpan", FieldType.Text, "History Time Span", "The longest back in time to save user operations audit history, the last record for each user will still be saved (days.hours:minutes:seconds e.g 7.12:30:59). This setting will have impact on the size for saved data.", new AttributeShowOnCheckbox("InactiveUserOptions.Enabled"), new MessageRequierd{required = "History Time Span is required"})
            };

            // The key "InactiveUserSpecifics" must match both the list property seeded in
            // DynamicsCRMModel and the path used in the header expression of
            // RepeatInactiveUserSpecificsSchema.
            var repeat = new SchemaRepeat("InactiveUserSpecifics", "Specific users", "", RepeatInactiveUserSpecificsSchema(), InactiveUserSpecificModel());
            schema.Add(repeat);

            return schema;
        }

        /// <summary>
        /// Template for a newly added specific user. Evaluate starts false, so the user is not
        /// evaluated until the box is checked.
        /// </summary>
        private static SpecificUser InactiveUserSpecificModel()
        {
            return new SpecificUser
            {
                Username = "username@domain.onmicrosoft.com",
                Evaluate = false
            };
        }

        private static List<ISchema> RepeatInactiveUserSpecificsSchema()
        {
            var accordions = new SchemaContainers(ContainerType.Accordions);
            var schema = new List<ISchema>
            {
                new SchemaInputAttrMsgs("Username", FieldType.Text, "Username", "Username of the the user for this specific", new AttributeRequierd{required = true}, new MessageRequierd{required = "Username is required"}),
                new SchemaCheckbox("Evaluate", "Evaluate this user", "When disabled (unchecked), the agent will not monitor this user logins in Dynamics CRM. This option is disabled by default")
            };
            // Inside this nested repeat, $index counts users and $parent.$index counts CRM
            // entries. For the second user of the first entry the header reads
            // DynamicCRMOnlines[0].InactiveUserSpecifics[1].Username.
            accordions.AddSchemaInContainer("accordionInactiveUserSpecifics", "Specific user: {{$AutoField.this.DynamicCRMOnlines[$parent.$index].InactiveUserSpecifics[$index].Username}}", schema);

            return new List<ISchema>{ accordions };
        }

        /// <summary>
        /// Six checkboxes and four inputs are bound under WorkflowOptions. Two nested repeats
        /// follow, one for workflows and one for processing steps. They share the same builder and
        /// template and differ only in their key and label word.
        /// </summary>
        private static List<ISchema> WorkflowSettings()
        {
            var schema = new List<ISchema>
            {
                new SchemaCheckbox("WorkflowOptions.Enabled", "Enabled monitoring of workflows", "When enabled, the agent will monitor workflows in Dynamics CRM. This option is enabled by default"),
                new SchemaCheckbox("WorkflowOptions.IncludeDraft", "Include Draft workflows", "When enabled, the agent will include workflows in state draft from Dynamics CRM. This option is enabled by default"),
                new SchemaCheckbox("WorkflowOptions.TimeEvaluateReadyWaitingForResources", "Evaluate time for jobs in status waiting for resources", "When enabled, the agent will evaluate longest allowed time waiting before raising an Warning or Error alert, This option is enabled by default"),
                new SchemaCheckbox("WorkflowOptions.TimeEvaluateSuspendedWaiting", "Evaluate time for jobs in status suspended waiting", "When enabled, the agent will evaluate longest allowed time waiting before raising an Warning or Error alert, This option is enabled by default"),
                new SchemaCheckbox("WorkflowOptions.ErrorFailedWorkflow", "Evaluate failed workflows as error", "When enabled, the agent will evaluate any failed workflow as Error, This option is enabled by default"),
                new SchemaCheckbox("WorkflowOptions.ErrorFailedProcessingStep", "Evaluate failed processing step as error", "When enabled, the agent will evaluate any failed processing step as Error, This option is disabled by default"),
                new SchemaInputAttrMsgs("WorkflowOptions.WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeShowOnCheckbox("WorkflowOptions.Enabled"), new MessageRequierd{required = "Warning Time Span is required"}),
                new SchemaInputAttrMsgs("WorkflowOptions.ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeShowOnCheckbox("WorkflowOptions.Enabled"), new MessageRequierd{required = "Error Time Span is required"}),
                new SchemaInputAttrMsgs("WorkflowOptions.HistoryTimeSpan", FieldType.Text, "History Time Span", "The longest back in time to check for system job runs to list in the history for workflows (days.hours:minutes:seconds e.g 7.12:30:59). This setting will have impact on the size for saved data.", new AttributeShowOnCheckbox("WorkflowOptions.Enabled"), new MessageRequierd{required = "History Time Span is required"}),
                new SchemaInputAttrMsgs("WorkflowOptions.HistorySize", FieldType.Int, "History Size", "The max number of system job runs to list in the history for workflows", new AttributeShowOnCheckbox("WorkflowOptions.Enabled"), new MessageRequierd{required = "History Size is required"})
            };

            var repeat = new SchemaRepeat("WorkflowSpecifics", "Specific workflows", "", RepeatWorkflowSpecificsSchema("WorkflowSpecifics","workflow"), WorkflowSpecificModel());
            schema.Add(repeat);
            // RepeatWorkflowSpecificsSchema and WorkflowSpecificModel create new objects on each
            // call, so the workflow repeat and the processing-step repeat never share schema or
            // template instances.
            var repeatProcessingStep = new SchemaRepeat("ProcessingStepSpecifics", "Specific processing steps", "", RepeatWorkflowSpecificsSchema("ProcessingStepSpecifics", "processing step"), WorkflowSpecificModel());
            schema.Add(repeatProcessingStep);
            return schema;
        }

        /// <summary>
        /// Default values for a new specific workflow or processing step: warning after 8 hours,
        /// error after 16 hours. Json.NET writes these TimeSpans as "08:00:00" and "16:00:00",
        /// which fit the text format the fields describe.
        /// </summary>
        private static SpecificTime WorkflowSpecificModel()
        {
            return new SpecificTime
            {
                Name = "Name",
                WarningTimeSpan = TimeSpan.FromHours(8),
                ErrorTimeSpan = TimeSpan.FromHours(16),
                TimeEvaluateReadyWaitingForResources = true,
                TimeEvaluateSuspendedWaiting = false
            };
        }

        /// <summary>
        /// The name parameter serves as both the accordion id suffix and the list path in the
        /// header expression, so it must equal the key of the SchemaRepeat that uses this schema.
        /// The type parameter only changes label and help text. Unlike the options-level time
        /// spans, both time spans here carry AttributeRequierd.
        /// </summary>
        private static List<ISchema> RepeatWorkflowSpecificsSchema(string name, string type)
        {
            var accordions = new SchemaContainers(ContainerType.Accordions);
            var schema = new List<ISchema>
            {
                new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", $"Name of the the {type} for this specific", new AttributeRequierd{required = true}, new MessageRequierd{required = "Name is required"}),
                new SchemaCheckbox("TimeEvaluateReadyWaitingForResources", "Evaluate time for jobs in status waiting for resources", "When enabled, the agent will evaluate longest allowed time waiting before raising an Warning or Error alert, This option is enabled by default"),
                new SchemaCheckbox("TimeEvaluateSuspendedWaiting", "Evaluate time for jobs in status suspended waiting", "When enabled, the agent will evaluate longest allowed time waiting before raising an Warning or Error alert, This option is enabled by default"),
                new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd{required = true}, new MessageRequierd{required = "Warning Time Span"}),
                new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd{required = true}, new MessageRequierd{required = "Error Time Span"}),
            };
            // In a C# interpolated string, "{{{{" produces a literal "{{" and "}}}}" produces
            // "}}". With name "WorkflowSpecifics" and type "workflow", the id is
            // "accordionWorkflowSpecifics" and the header is "Specific workflow:
            // {{$AutoField.this.DynamicCRMOnlines[$parent.$index].WorkflowSpecifics[$index].Name}}".
            accordions.AddSchemaInContainer($"accordion{name}", $"Specific {type}: {{{{$AutoField.this.DynamicCRMOnlines[$parent.$index].{name}[$index].Name}}}}", schema);

            return new List<ISchema>{ accordions };
        }

        /// <summary>
        /// The select stores "(key*1)": multiplying by 1 turns the string key into a number, so it
        /// can be compared with the integer enum values that AttributeShowOnSelect writes into its
        /// show expressions. WarningLimit and ErrorLimit each appear twice on the same key, with
        /// different help text. Which pair is shown depends on the selected evaluation type: a
        /// maximum of used licenses or a minimum of free ones.
        /// </summary>
        private static List<ISchema> LicenseSettings()
        {
            var schema = new List<ISchema>
            {
                new SchemaSelect("LicenseUsage.EvaluationType", "Evaluation Type", "The type of Evaluation for the license", "(key*1) as value for (key,value) in $AutoField.values.LicenseEvaluationType"),

                new SchemaInputAttrMsgs("LicenseUsage.WarningLimit", FieldType.Int, "Warning Limit", "The max number of used licenses before an Warning alert is triggered", new AttributeShowOnSelect("LicenseUsage.EvaluationType",((int)LicenseEvaluationType.UsedImportLicensesMax).ToString()), new MessageRequierd{required = "Warning Limit is required"}),
                new SchemaInputAttrMsgs("LicenseUsage.ErrorLimit", FieldType.Int, "Error Limit", "The max number of used licenses before an Error alert is triggered", new AttributeShowOnSelect("LicenseUsage.EvaluationType",((int)LicenseEvaluationType.UsedImportLicensesMax).ToString()), new MessageRequierd{required = "Error Limit is required"}),

                new SchemaInputAttrMsgs("LicenseUsage.WarningLimit", FieldType.Int, "Warning Limit", "The min number of free licenses before an Warning alert is triggered", new AttributeShowOnSelect("LicenseUsage.EvaluationType",((int)LicenseEvaluationType.FreeImportLicensesMin).ToString()), new MessageRequierd{required = "Warning Limit is required"}),
                new SchemaInputAttrMsgs("LicenseUsage.ErrorLimit", FieldType.Int, "Error Limit", "The min number of free licenses before an Error alert is triggered", new AttributeShowOnSelect("LicenseUsage.EvaluationType",((int)LicenseEvaluationType.FreeImportLicensesMin).ToString()), new MessageRequierd{required = "Error Limit is required"}),
            };

            return schema;
        }

        /// <summary>
        /// These keys have no prefix, so they bind directly to the properties of the CRM entry.
        /// Name also feeds the accordion header built in RepeatDynamicsCRMsSchema, and Password
        /// uses the Password field type rather than Text.
        /// </summary>
        private static List<ISchema> ConnectionSettings()
        {
            var schema = new List<ISchema>
            {
                new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Display name is used to create the Application within the Monitor Views. A change of this property requires an update of Monitor Views for this server.", new AttributeRequierd{required = true}, new MessageRequierd{required = "Name is required"}),
                new SchemaInputAttrMsgs("OrganizationUri", FieldType.Text, "Uri", "https://[YOURNAME].api.crm4.dynamics.com", new AttributeRequierd{required = true}, new MessageRequierd{required = "Uri is required"}),
                new SchemaInputAttrMsgs("Username", FieldType.Text, "Username", "Username for the Integration Manager user", new AttributeRequierd{required = true}, new MessageRequierd{required = "Username is required"}),
                new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "Password for the Integration Manager user", new AttributeRequierd{required = true}, new MessageRequierd{required = "Password is required"}),
            };

            return schema;
        }

        /// <summary>
        /// Private extension method, so it can only be used inside this class. It appends to the
        /// container's top-level schema list and depends on GetSchema having created that list
        /// first.
        /// </summary>
        static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

        /// <summary>
        /// Attribute that shows a field only while a select holds a given value. Its lowercase
        /// property names are serialized as written and read by the form.
        /// </summary>
        public class AttributeShowOnSelect : IAttribute
        {
            public AttributeShowOnSelect(string select, string selectValue)
            {
                // The $data prefix makes the expression read from the current item. A call with
                // ("LicenseUsage.EvaluationType", "1") yields "$data.LicenseUsage.EvaluationType
                // == 1".
                ngShow = $"$data.{select} == {selectValue}";
                // Every field that uses this attribute is marked required, but only the fields for
                // the selected evaluation type are visible.
                required = true;
            }

            public string ngShow { get; set; }
            public bool required { get; set; }
        }

    }
}
