/*
 * Builds the remote-configuration form for this agent as JSON. The form has field definitions in
 * schema and option lists in values, and the field expressions read from those lists. GetSchema is
 * the entry point. It puts two tabs in a simple container: a repeatable list of queue managers,
 * each shown as an accordion with Connection and Queues tabs, and a general Settings tab. Each
 * repeat gets a default object. LimitSettings is used at both queue-manager and specific-queue
 * level, so both levels carry the same limit keys. Their visibility follows the selected
 * EvaluationType through AttributeShowOnSelect.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using CYNOVIK.MonitorAgent.WMQ.Models.Settings;

using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Messages;

namespace CYNOVIK.MonitorAgent.WMQ.Helpers
{
    public static class RemoteConfigJsonHelper
    {
        public static string GetSchema()
        {
            AutoFieldsContainer autoFieldsContainer = new AutoFieldsContainer();
            // The schema list must exist before AddSchema runs, because AddSchema appends to it
            // directly; if the list were null, the append would throw a NullReferenceException.
            autoFieldsContainer.schema = new List<ISchema>();
            // The values object is what the select expressions below reach as $AutoField.values,
            // such as CultureInfoList here and EvaluationType in LimitSettings.
            autoFieldsContainer.values = new MQStaticValues();

            SchemaContainers schemaContainers_Simple = new SchemaContainers(ContainerType.Simple);

            schemaContainers_Simple.AddSchemaInContainer("tabIBMMQ", "WMQ", GetActiveMQConnections());

            List<ISchema> tabSettings = new List<ISchema>();

            // First entries of the general Settings tab. Only Environment is marked required;
            // Debug is a plain checkbox and CultureInfo a select.
            tabSettings.Add(new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment", "The Environment (Test/Prod/QA)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Environment is required" }));
            tabSettings.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));
            // The options expression lists each key of CultureInfoList and stores the key itself
            // as the chosen value.
            tabSettings.Add(new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));

            schemaContainers_Simple.AddSchemaInContainer("tabSettings", "Settings", tabSettings);

            autoFieldsContainer.AddSchema(schemaContainers_Simple);

            // Json.NET serializes the whole container, both schema and values, into the single
            // string returned to the caller.
            return JsonConvert.SerializeObject(autoFieldsContainer);
        }

        /// <summary>
        /// Builds the repeat for queue managers. The queueManager object holds the defaults handed
        /// to the repeat. For example, TimeSpan(1,0,0,0) is one day for the warning threshold and
        /// (2,0,0,0) is two days for error. Port starts at 1414 and system-queue filtering starts
        /// on. The empty nested lists give each entry empty SpecificQueues and ExcludeFilters
        /// repeats to start from.
        /// </summary>
        private static ISchema GetActiveMQConnections()
        {
            var queueManager = new QueueManager
            {
                Name = "Name",
                Username = "",
                FilterSystemEnabled = true,
                Password = "",
                WarningTimeSpan = new TimeSpan(1, 0, 0, 0),
                ErrorTimeSpan = new TimeSpan(2, 0, 0, 0),
                Port = 1414,
                Manager = "",
                Channel = "",
                ErrorLimit = 0,
                WarningLimit = 0,
                Server = "",
                SpecificQueues = new List<SpecificQueue>(),

                ExcludeFilters = new List<ExcludeFilter>()
            };

            return new SchemaRepeat("QueueManagers", "Queue Managers", "", RepeatQueueManagersSchema(), queueManager);
        }

        /// <summary>
        /// Wraps each queue manager in an accordion pane that contains a simple container with
        /// Connection and Queues tabs, giving two levels of nesting.
        /// </summary>
        private static List<ISchema> RepeatQueueManagersSchema()
        {
            List<ISchema> repeatConnectionSchema = new List<ISchema>();
            var containers = new SchemaContainers(ContainerType.Accordion);
            var containersSimple = new SchemaContainers(ContainerType.Simple);

            containersSimple.AddSchemaInContainer("tabConnection", "Connection", GetConnection());
            containersSimple.AddSchemaInContainer("tabQueues", "Queues", GetQueues());

            repeatConnectionSchema.Add(containersSimple);

            // The pane title is a template that reads the Name of the current entry through
            // $index, so each pane is labelled with its own queue manager's display name.
            containers.AddSchemaInContainer("accordionServer", "Queue Manager: {{$AutoField.this.QueueManagers[$index].Name}}", repeatConnectionSchema);

            return new List<ISchema>() { containers };
        }

        /// <summary>
        /// Connection fields of one queue manager. Keys such as Server, Port and Channel match the
        /// properties set on the default object in GetActiveMQConnections.
        /// </summary>
        private static List<ISchema> GetConnection()
        {
            return new List<ISchema>()
            {
                new SchemaInputAttrMsgs("Name", FieldType.Text, "Display name", "Display name of the Queue Manager", new AttributeRequierd { required = true }, new MessageRequierd { required = "Queue Manager name is required" }),
                new SchemaInputAttrMsgs("Server", FieldType.Text, "Server", "Address to the Queue Manager", new AttributeRequierd { required = true }, new MessageRequierd { required = "Address is required" }),
                new SchemaInputAttrMsgs("Manager", FieldType.Text, "Manager", "Name of the Queue Manager", new AttributeRequierd { required = true }, new MessageRequierd { required = "Queue Manager name is required" }),
                new SchemaInputAttrMsgs("Port", FieldType.Number, "Port", "Port default (1414)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Port is required" }),
                new SchemaInputAttrMsgs("Channel", FieldType.Text, "Channel", "Channel", new AttributeRequierd { required = true }, new MessageRequierd { required = "Channel is required" }),
                new SchemaInput("AuthenticationEnabled", FieldType.Checkbox, "Use authentication", "Check to use an account to authenticate with the Queue Manager"),

                new SchemaInputAttrMsgs("Username", FieldType.Text, "Username", "Username to connect to the Queue Manager", new AttrShowRequierdOnCheckbox("AuthenticationEnabled"), new MessageRequierd { required = "Username is required" }),
                new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "Password to connect to the Queue Manager", new AttrShowRequierdOnCheckbox("AuthenticationEnabled"), new MessageRequierd { required = "Password is required" }),
                new SchemaInput("FilterSystemEnabled", FieldType.Checkbox, "Filter System Queues, Listeners and Channels", "Whether to use an exclude filter for Queues, Listeners and Channels starting with 'SYSTEM.' Normally the SYSTEM. are for internal use only")
            };
        }

        /// <summary>
        /// Fields on the Queues tab, in this order: the queue manager's own limits, then per-queue
        /// overrides, then regex exclude filters.
        /// </summary>
        private static List<ISchema> GetQueues()
        {
            var repeatConnectionSchema = new List<ISchema>();

            repeatConnectionSchema.AddRange(LimitSettings(""));

            // Default for a new specific-queue entry. All limits and both time spans start at
            // zero.
            var queueSetting = new SpecificQueue
            {
                Name = string.Empty,

                WarningLimit = 0,
                ErrorLimit = 0,

                WarningTimeSpan = TimeSpan.Zero,
                ErrorTimeSpan = TimeSpan.Zero
            };

            var schemaRepeatQueueSettings = new SchemaRepeat("SpecificQueues", "Specific Queue Settings", "", RepeatSpecificQueueSettingsSchema(), queueSetting);
            repeatConnectionSchema.Add(schemaRepeatQueueSettings);

            repeatConnectionSchema.Add(new SchemaRepeat("ExcludeFilters", "Queue exclude filter", "Whether the agent should exclude all queues that have a matching name with RegEx", RepeatExcludeFilterSchema(), new ExcludeFilter { Filter = string.Empty }));

            return repeatConnectionSchema;
        }

        /// <summary>
        /// Each specific queue gets its own accordion pane with a name, a read-only description and
        /// the same limit fields as the queue-manager level.
        /// </summary>
        private static List<ISchema> RepeatSpecificQueueSettingsSchema()
        {
            var containers = new SchemaContainers(ContainerType.Accordion);

            List<ISchema> repeatConnectionSchema = new List<ISchema>();

            repeatConnectionSchema.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the Queue", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required." }));
            repeatConnectionSchema.Add(new SchemaInput("Description", FieldType.OnlyText, "Description", "Logical short description for the named connection string."));
            repeatConnectionSchema.AddRange(LimitSettings(""));

            // This template sits one repeat deeper. $parent.$index picks the queue manager and
            // $index picks the queue inside it, so the title shows that queue's Name.
            containers.AddSchemaInContainer("accordionSpecificQueueManagerQueues", "Name: {{$AutoField.this.QueueManagers[$parent.$index].SpecificQueues[$index].Name}}", repeatConnectionSchema);

            return new List<ISchema>() { containers };
        }

        /// <summary>
        /// The name argument is put in front of the evaluation-type key and the four limit keys.
        /// With the empty string passed everywhere here, the keys are plain, such as EvaluationType
        /// and WarningLimit.
        /// </summary>
        private static List<ISchema> LimitSettings(string name)
        {
            List<ISchema> repeatConnectionSchema = new List<ISchema>()
            {
                new SchemaSelect($"{name}EvaluationType", "Evaluation Type", "The type of evaluation to use on the depth of the queue", "(key*1) as value for (key,value) in $AutoField.values.EvaluationType")
            };

            // The count fields show for Fixed (1) or ComesFirst (3). For example, the condition
            // here becomes "$data.EvaluationType == 1 || $data.EvaluationType == 3".
            repeatConnectionSchema.Add(new SchemaInputAttrMsgs($"{name}WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above on the queue to trigger Warning alert", new AttributeShowOnSelect($"{name}EvaluationType", ((int)EvaluationType.Fixed).ToString(), ((int)EvaluationType.ComesFirst).ToString()), new MessageRequierd { required = "Warning Limit is required" }));
            repeatConnectionSchema.Add(new SchemaInputAttrMsgs($"{name}ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert", new AttributeShowOnSelect($"{name}EvaluationType", ((int)EvaluationType.Fixed).ToString(), ((int)EvaluationType.ComesFirst).ToString()), new MessageRequierd { required = "Error Limit is required" }));

            // The percentage fields show for Percent (2) or ComesFirst (3). So ComesFirst shows
            // all four limit fields, and None (0) shows none of them.
            repeatConnectionSchema.Add(new SchemaInputAttrMsgs($"{name}WarningQuota", FieldType.Number, "Warning Limit %", "The percentage of messages to go above on the queue to trigger Warning alert", new AttributeShowOnSelect($"{name}EvaluationType", ((int)EvaluationType.Percent).ToString(), ((int)EvaluationType.ComesFirst).ToString()), new MessageRequierd { required = "Warning Quota is required" }));
            repeatConnectionSchema.Add(new SchemaInputAttrMsgs($"{name}ErrorQuota", FieldType.Number, "Error Limit %", "The percentage of messages to go above on the queue to trigger Error alert", new AttributeShowOnSelect($"{name}EvaluationType", ((int)EvaluationType.Percent).ToString(), ((int)EvaluationType.ComesFirst).ToString()), new MessageRequierd { required = "Error Quota is required" }));

            // Both time spans are always marked required and are entered as free text in
            // days.hours:minutes:seconds form.
            repeatConnectionSchema.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed timespan since oldest messaged arrived (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Time Span" }));
            repeatConnectionSchema.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed timespan since oldest messaged arrived (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Time Span" }));

            return repeatConnectionSchema;
        }

        private static List<ISchema> RepeatExcludeFilterSchema()
        {
            return new List<ISchema>() {
                new SchemaInputAttrMsgs("Filter", FieldType.Text, "Filter expression", "RegEx filter to exclude will remove all with a matched queue name", new AttributeRequierd { required = true }, new MessageRequierd { required = "Filter is required" })
            };
        }

        /// <summary>
        /// Builds an ngShow expression that shows a field when the named select equals either of
        /// two values, and always marks the field required.
        /// </summary>
        public class AttributeShowOnSelect : IAttribute
        {
            public AttributeShowOnSelect(string select, string selectValue, string selectValue2)
            {
                // The select key fills both {0} slots, and the two values are inserted as given,
                // with no quotes. They therefore compare as numbers against the key*1 select
                // values.
                ngShow = string.Format("$data.{0} == {1} || $data.{0} == {2}", select, selectValue, selectValue2);
                required = true;
            }

            public string ngShow { get; set; }
            public bool required { get; set; }
        }

        /// <summary>
        /// Single-value version of AttributeShowOnSelect that also carries max and min. Both stay 0
        /// unless the caller sets them.
        /// </summary>
        public class AttributeMaxMinShowOnSelect : IAttribute
        {
            public AttributeMaxMinShowOnSelect(string select, string selectValue)
            {
                ngShow = string.Format("$data.{0} == {1}", select, selectValue);
                required = true;
            }

            public string ngShow { get; set; }
            public bool required { get; set; }
            public int max { get; set; }
            public int min { get; set; }
        }

        /// <summary>
        /// Private extension method that appends a schema to the container's top-level list. It
        /// depends on the list having been created first, as GetSchema does.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
