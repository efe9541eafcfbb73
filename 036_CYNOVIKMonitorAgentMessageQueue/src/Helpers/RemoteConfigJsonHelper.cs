/*
 * Builds, as one JSON string, the form description that a web front end uses to render and
 * validate the monitoring agent's remote configuration. GetSchema is the only public method: it
 * places four tabs (ActiveMQ brokers, MSMQ servers, Azure Service Bus and general settings) into
 * an AutoFieldsContainer and serializes the whole tree with Json.NET. Each broker tab is a
 * SchemaRepeat that pairs a default value object with a nested layout of accordion, tabset and
 * input fields built by the private helpers below. Field keys also serve as property paths that
 * the embedded AngularJS expressions read back through $AutoField.this, $data and
 * $AutoField.values, so renaming a key means renaming it in those expressions too. No static state
 * is kept, and every call rebuilds the schema objects from scratch.
 */
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.MSMQ.Models.Settings;
using CYNOVIK.MonitorAgent.MessageQueue.ServiceBus.Models.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.MessageQueue.Helpers
{
    /// <summary>
    /// Create a remote config schema
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Returns the ActiveMQ tab content as one repeatable group keyed "ActiveMQs". The
        /// accordion headers in RepeatActiveMQsSchema read entries through
        /// $AutoField.this.ActiveMQs, so that key and this one must stay identical.
        /// </summary>
        private static ISchema GetActiveMQConnections()
        {
            // Default values for a broker entry: empty name and credentials, a loopback broker
            // address on ActiveMQ's usual port 61616, and empty queue lists. new TimeSpan(1, 0, 0,
            // 0) is one day and new TimeSpan(2, 0, 0, 0) is two days, so per the field help texts
            // a first message older than a day warns and one older than two days errors.
            var option = new ActiveMQOption
            {
                Name = string.Empty,
                Description = string.Empty,
                User = "",
                Password = "",
                ConnectionString = "tcp://127.0.0.1:61616",
                WarningTimeSpan = new TimeSpan(1, 0, 0, 0),
                ErrorTimeSpan = new TimeSpan(2, 0, 0, 0),
                ExcludedQueues = new List<ExcludeName>(),
                SpecificQueues = new List<SpecificQueue>(),
                ExcludeFilters = new List<ExcludeFilter>()
            };

            // The option object is passed to SchemaRepeat before Enabled is assigned on the next
            // line. The default therefore carries Enabled = true in the serialized output only if
            // SchemaRepeat keeps this same instance until GetSchema serializes it.
            var repeat = new SchemaRepeat("ActiveMQs", "ActiveMQ Brokers", "The connections to ActiveMQ Broker from where to collect information", RepeatActiveMQsSchema(), option);
            // MSMQ sets Enabled inside its object initializer instead; Service Bus follows the
            // same late-assignment pattern as this method.
            option.Enabled = true;
            return repeat;
        }

        /// <summary>
        /// Wraps a two-tab layout (Connection and Queues) in an accordion, giving each broker entry
        /// its own collapsible section. Both tabs go into a single tabset, and that tabset becomes
        /// the accordion's only content.
        /// </summary>
        private static List<ISchema> RepeatActiveMQsSchema()
        {
            var lstContent = new List<ISchema>();

            var accordion = new SchemaContainers(ContainerType.accordion);

            var tab = new SchemaContainers(ContainerType.tabset);
            // "tabConnection" holds the address and credential fields from GetConnection; the
            // Queues tab gets its thresholds and nested repeats from GetQueues.
            tab.AddSchemaInContainer("tabConnection", "Connection", GetConnection());
            tab.AddSchemaInContainer("tabQueues", "Queues", GetQueues());

            lstContent.Add(tab);

            // The header is an AngularJS template: {{...ActiveMQs[$index].Name}} shows the entry's
            // name, and the <i> ban icon appears only while that entry's Enabled is false. For
            // example, a second broker named Prod with its checkbox cleared renders as "Server:
            // Prod" followed by the red icon.
            accordion.AddSchemaInContainer("accordionServer", "Server: {{$AutoField.this.ActiveMQs[$index].Name}} <i ng-show=\"!$AutoField.this.ActiveMQs[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>", lstContent);

            return new List<ISchema> { accordion };
        }

        /// <summary>
        /// Builds the broker-wide queue thresholds, then adds two nested repeats for per-queue
        /// overrides and regex exclusions. There is no EvaluationType select here, so the count
        /// fields use AttributeRequierd instead of AttributeShowOnSelect and do not depend on an
        /// evaluation type.
        /// </summary>
        private static List<ISchema> GetQueues()
        {
            var lstContentQueues = new List<ISchema>();
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above  on the queue to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning Count is required." }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error Count is required." }));
            // Ages are edited as Text. Json.NET writes a TimeSpan as a constant-format string such
            // as 1.00:00:00 for one day, which a text field can hold but a number field cannot.
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the queue to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the queue to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            // A new specific-queue entry starts with a blank name, zero counts and TimeSpan.Zero
            // ages. The nested accordion header in RepeatSpecificQueueSettingsSchema reaches
            // entries through the "SpecificQueues" key given on the next line.
            var specificValue = new SpecificQueue { Name = string.Empty, WarningLimit = 0, ErrorLimit = 0, WarningTimeSpan = TimeSpan.Zero, ErrorTimeSpan = TimeSpan.Zero };
            var schemaRepeatSpecific = new SchemaRepeat("SpecificQueues", "Specific Queue Settings", "", RepeatSpecificQueueSettingsSchema(), specificValue);
            lstContentQueues.Add(schemaRepeatSpecific);

            var excludeValue = new ExcludeFilter() { Filter = string.Empty };
            // Each exclude entry is a single regex text field. RepeatExcludeFilterSchema is shared
            // by the ActiveMQ, MSMQ and Service Bus queue tabs, so any change to it affects all
            // three.
            lstContentQueues.Add(new SchemaRepeat("ExcludeFilters", "Queue exclude filter", "Whether the agent should exclude all queues that have a matching name with RegEx", RepeatExcludeFilterSchema(), excludeValue));

            return lstContentQueues;
        }

        /// <summary>
        /// Fields for one per-queue override inside a broker entry. They are the same four
        /// thresholds as GetQueues, plus Name and Description, wrapped in an accordion so each
        /// override collapses under its own header.
        /// </summary>
        private static List<ISchema> RepeatSpecificQueueSettingsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.accordion);

            var lstContent = new List<ISchema>();
            // Name identifies which queue on the broker the override applies to, and it also feeds
            // the accordion header below.
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the Queue", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required." }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "Logical short description for the named connection string."));
            lstContent.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above on the queue to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the queue to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the queue to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            // $parent.$index is the enclosing broker repeat's index and $index is this queue's
            // index, following AngularJS nested ng-repeat scopes. For example, the third override
            // of the first broker reads ActiveMQs[0].SpecificQueues[2].Name.
            accordion.AddSchemaInContainer("accordionSpecificActiveMQQueues", "Name: {{$AutoField.this.ActiveMQs[$parent.$index].SpecificQueues[$index].Name}}", lstContent);

            return new List<ISchema> { accordion };
        }

        /// <summary>
        /// Returns a flat list with one required Filter field. Unlike the specific-queue repeats it
        /// has no accordion wrapper, so each exclude entry is just the input with no header.
        /// </summary>
        private static List<ISchema> RepeatExcludeFilterSchema()
        {
            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInputAttrMsgs("Filter", FieldType.Text, "Filter expression", "RegEx filter to exclude will remove all with a matched queue name", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Filter is required" }));
            return lstContent;
        }

        /// <summary>
        /// Fields for the ActiveMQ Connection tab: on/off switch, name, description, broker address
        /// and optional credentials.
        /// </summary>
        private static List<ISchema> GetConnection()
        {
            var lstContent = new List<ISchema>();
            // The "Enabled" key is what the accordion header's ng-show tests to display the
            // disabled icon.
            lstContent.Add(new SchemaInput("Enabled", FieldType.Checkbox, "Enable Monitoring of Queues on this server", "Enabled when checked"));
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the ActiveMQ Broker", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Connection string name is required" }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "Logical short description for the named connection string."));
            lstContent.Add(new SchemaInputAttrMsgs("ConnectionString", FieldType.Text, "Connection String", "The connection string used to connect to the ActiveMQ Broker", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Connection string name is required" }));
            // User and Password refer to this checkbox by its key "UseAuthentication" through
            // AttrShowRequierdOnCheckbox, so renaming it requires the same change in the next two
            // lines.
            lstContent.Add(new SchemaCheckbox("UseAuthentication", "Use Authentication", "Whether user name and password should be used to authenticate to ActiveMQ Broker"));
            lstContent.Add(new SchemaInputAttrMsgs("User", FieldType.Text, "Username", "User name to use when connecting with ActiveMQ", new AttrShowRequierdOnCheckbox("UseAuthentication"), new MessageRequierd { required = "User name is required" }));
            // FieldType.Password is used for the secret, while the user name stays a plain text
            // field.
            lstContent.Add(new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "Password to use when connecting to the ActiveMQ", new AttrShowRequierdOnCheckbox("UseAuthentication"), new MessageRequierd { required = "Password is required" }));
            return lstContent;
        }

        #region MSMQ

        /// <summary>
        /// Returns the MSMQ tab content as one repeatable group keyed "MSMQs", which the accordion
        /// header expressions in RepeatMSMQsSchema and RepeatSpecificMSMQQueueSettingsSchema also
        /// use.
        /// </summary>
        private static ISchema GetMSMQConnections()
        {
            // Default MSMQ entry: warn at 100 and error at 500 messages, one and two days for
            // message age, no address, and only private queues listed. Enabled is true within the
            // initializer, so it is set before the object reaches SchemaRepeat.
            var option = new MsmqOption
            {
                Name = string.Empty,
                Description = string.Empty,
                WarningTimeSpan = new TimeSpan(1, 0, 0, 0),
                ErrorTimeSpan = new TimeSpan(2, 0, 0, 0),
                ExcludedQueues = new List<ExcludeName>(),
                SpecificQueues = new List<SpecificQueue>(),
                ExcludeFilters = new List<ExcludeFilter>(),
                WarningLimit = 100,
                ErrorLimit = 500,
                ConnectionString = "",
                ListPrivateQueues = true,
                ListPublicQueues = false,
                ListSystemQueues = false,
                Enabled = true
            };

            var repeat = new SchemaRepeat("MSMQs", "MSMQ", "Microsoft Message Queuing", RepeatMSMQsSchema(), option);
            return repeat;
        }

        /// <summary>
        /// Same accordion-over-tabset layout as the ActiveMQ group, with MSMQ-specific connection
        /// and queue fields. The header shows the entry name and a ban icon while Enabled is false.
        /// </summary>
        private static List<ISchema> RepeatMSMQsSchema()
        {
            var lstContent = new List<ISchema>();

            var accordion = new SchemaContainers(ContainerType.accordion);

            var tab = new SchemaContainers(ContainerType.tabset);
            tab.AddSchemaInContainer("tabDBConnection", "Connection", GetMSMQConnection());
            tab.AddSchemaInContainer("tabSBQueues", "Queues", GetMSMQQueues());
            lstContent.Add(tab);

            accordion.AddSchemaInContainer("MSMQsAccordion", "Server: {{$AutoField.this.MSMQs[$index].Name}} <i ng-show=\"!$AutoField.this.MSMQs[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>", lstContent);

            return new List<ISchema> { accordion };
        }
        /// <summary>
        /// For MSMQ, the "ConnectionString" key holds a host name or IPv4 address rather than a
        /// URL, as its label and help text state.
        /// </summary>
        private static List<ISchema> GetMSMQConnection()
        {
            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInput("Enabled", FieldType.Checkbox, "Enable Monitoring of Queues on this server", "Enabled when checked"));
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "User friendly name of the Resource Group", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required" }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "User friendly short description of the Resource Group"));
            lstContent.Add(new SchemaInputAttrMsgs("ConnectionString", FieldType.Text, "Name or IP", "The Host name or IPv4 address of MSMQ server", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name or IP is required" }));
            return lstContent;
        }

        /// <summary>
        /// MSMQ queue tab: three checkboxes choose which queue kinds are read from the server, then
        /// an EvaluationType select decides which count fields are shown.
        /// </summary>
        private static List<ISchema> GetMSMQQueues()
        {
            var lstContentQueues = new List<ISchema>();

            lstContentQueues.Add(new SchemaInput("ListPrivateQueues", FieldType.Checkbox, "Get private queues", "Get all private queues from server"));
            lstContentQueues.Add(new SchemaInput("ListPublicQueues", FieldType.Checkbox, "Get public queues", "Get all public queues from server. NOTE: MSMQ Agent must be installed on a domain joined Windows Server"));
            lstContentQueues.Add(new SchemaInput("ListSystemQueues", FieldType.Checkbox, "Get system queues", "Get system queues from server (Dead-letter, Transactional dead-letter and Journal)"));

            // In the ng-options expression, key*1 turns the object key (always a string in
            // JavaScript) into a number. The model therefore holds a number that the numeric
            // literals built by AttributeShowOnSelect compare against. Options come from
            // $AutoField.values.EvaluationType, and GetSchema assigns container.values a
            // StaticValues instance.
            lstContentQueues.Add(new SchemaSelect("EvaluationType", "Count Evaluation Type", "The type of evaluation to use based on the queue depth", "(key*1) as value for (key,value) in $AutoField.values.EvaluationType"));
            // The enum value is cast to int and then turned into text so that the ngShow
            // expression contains a bare number. Warning and Error Count show when EvaluationType
            // is PresetMaxNumberOfMessages or PresetMaxNumberOfMessagesInPercentageOfMax.
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above  on the queue to trigger Warning alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required." }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required." }));

            // The percentage fields show for PercentageOfMaxNumberOfMessages or
            // PresetMaxNumberOfMessagesInPercentageOfMax. Since the combined type appears in both
            // pairs, choosing it shows all four count fields, while each other type shows just one
            // pair.
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningQuota", FieldType.Number, "Warning Count Limit %", "The percentage of messages to go above on the queue to trigger Warning alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required" }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorQuota", FieldType.Number, "Error Count Limit %", "The percentage of messages to go above on the queue to trigger Error alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required" }));

            // The age thresholds use plain AttributeRequierd, so they stay independent of the
            // selected evaluation type.
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the queue to trigger Warning alert", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the queue to trigger Error alert", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            // A new override starts at PresetMaxNumberOfMessages, which shows the absolute Warning
            // and Error Count fields and not the percentage ones.
            var specificValue = new SpecificQueue { Name = string.Empty, WarningLimit = 0, ErrorLimit = 0, WarningTimeSpan = TimeSpan.Zero, ErrorTimeSpan = TimeSpan.Zero, EvaluationType = EvaluationType.PresetMaxNumberOfMessages };
            var schemaRepeatSpecific = new SchemaRepeat("SpecificQueues", "Specific Queue Settings", "", RepeatSpecificMSMQQueueSettingsSchema(), specificValue);
            lstContentQueues.Add(schemaRepeatSpecific);

            var excludeValue = new ExcludeFilter() { Filter = string.Empty };
            // Exclude filters use the same shared single-field schema as the ActiveMQ and Service
            // Bus tabs.
            lstContentQueues.Add(new SchemaRepeat("ExcludeFilters", "Queue exclude filter", "Whether the agent should exclude all queues that have a matching name with RegEx", RepeatExcludeFilterSchema(), excludeValue));
            return lstContentQueues;
        }
        /// <summary>
        /// Per-queue MSMQ override: it repeats the evaluation select and all six thresholds from
        /// GetMSMQQueues, without the listing checkboxes, and adds Name and Description.
        /// </summary>
        private static List<ISchema> RepeatSpecificMSMQQueueSettingsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.accordion);

            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the Queue", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required" }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "Logical short description for the named connection string"));
            // Each override has its own EvaluationType select. The ngShow expressions read
            // $data.EvaluationType, so the visibility rules follow this entry's choice.
            lstContent.Add(new SchemaSelect("EvaluationType", "Count Evaluation Type", "The type of evaluation to use based on the queue depth", "(key*1) as value for (key,value) in $AutoField.values.EvaluationType"));
            lstContent.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above  on the queue to trigger Warning alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required." }));

            lstContent.Add(new SchemaInputAttrMsgs("WarningQuota", FieldType.Number, "Warning Count Limit %", "The percentage of messages to go above on the queue to trigger Warning alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorQuota", FieldType.Number, "Error Count Limit %", "The percentage of messages to go above on the queue to trigger Error alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required" }));

            lstContent.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the queue to trigger Warning alert", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the queue to trigger Error alert", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));


            // The header reads MSMQs[$parent.$index].SpecificQueues[$index].Name. For example, the
            // first override of the second server reads MSMQs[1].SpecificQueues[0].Name.
            accordion.AddSchemaInContainer("accordionSpecificActiveMQQueues", "Name: {{$AutoField.this.MSMQs[$parent.$index].SpecificQueues[$index].Name}}", lstContent);
            return new List<ISchema> { accordion };
        }
        #endregion

        #region Service Bus

        /// <summary>
        /// Returns the Azure Service Bus tab content as one repeatable group keyed "ServiceBuses",
        /// the key the accordion header expressions read.
        /// </summary>
        private static ISchema GetServiceBusConnections()
        {
            // Default entry: 100 and 500 message limits, one- and two-day age thresholds, and
            // empty lists for queues, filters and resource groups. Enabled is not part of the
            // initializer here.
            var option = new ServiceBusOption
            {
                Name = string.Empty,
                Description = string.Empty,
                WarningTimeSpan = new TimeSpan(1, 0, 0, 0),
                ErrorTimeSpan = new TimeSpan(2, 0, 0, 0),
                ExcludedQueues = new List<ExcludeName>(),
                SpecificQueues = new List<SpecificServiceBusQueues>(),
                ExcludeFilters = new List<ExcludeFilter>(),
                WarningLimit = 100,
                ErrorLimit = 500,
                ResourceGroups = new List<ResourceGroupSettings>()
            };

            var repeat = new SchemaRepeat("ServiceBuses", "Azure Service Bus", "Service Bus in Resource Groups", RepeatServiceBusesSchema(), option);
            // This runs after the option object has already been passed to SchemaRepeat, the same
            // pattern as the ActiveMQ group.
            option.Enabled = true;
            return repeat;
        }

        /// <summary>
        /// Accordion-over-tabset layout for each Service Bus entry, holding a Connection tab and a
        /// Queues tab. The header shows the entry name and a ban icon while Enabled is false.
        /// </summary>
        private static List<ISchema> RepeatServiceBusesSchema()
        {
            var lstContent = new List<ISchema>();

            var accordion = new SchemaContainers(ContainerType.accordion);

            var tab = new SchemaContainers(ContainerType.tabset);
            tab.AddSchemaInContainer("tabDBConnection", "Connection", GetSBConnection());
            tab.AddSchemaInContainer("tabSBQueues", "Queues", GetSBQueues());
            lstContent.Add(tab);

            accordion.AddSchemaInContainer("ServiceBusesAccordion", "Server: {{$AutoField.this.ServiceBuses[$index].Name}} <i ng-show=\"!$AutoField.this.ServiceBuses[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>", lstContent);

            return new List<ISchema> { accordion };
        }

        /// <summary>
        /// The Connection tab holds the Azure identity used for monitoring: tenant, subscription,
        /// client id and client secret, all required. A nested repeat lists the resource groups to
        /// watch.
        /// </summary>
        private static List<ISchema> GetSBConnection()
        {
            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInput("Enabled", FieldType.Checkbox, "Enable Monitoring of Queues on this server", "Enabled when checked"));
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "User friendly name of the Resource Group", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required" }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "User friendly short description of the Resource Group."));
            lstContent.Add(new SchemaInputAttrMsgs("TenantId", FieldType.Text, "Tenant Id", "Information about the Tenant Id (GUID)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "TenantId is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("SubscriptionId", FieldType.Text, "Subscription Id", "Information about the Subscription Id (GUID)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Subscription is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("ClientId", FieldType.Text, "Client Id", "Information about the ClientId (GUID)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "ClientId is required." }));
            // The client secret uses FieldType.Password, while the three ids are plain text
            // fields.
            lstContent.Add(new SchemaInputAttrMsgs("ClientSecret", FieldType.Password, "Client Secret", "Information about the Client Secret (ends with =)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Client Secret is required." }));

            // A new resource group entry starts with an empty name, and its only field is defined
            // in RepeatResourceGroupsSchema.
            var option = new ResourceGroupSettings { Name = "" };
            var schemaRepeatResourceGroup = new SchemaRepeat("ResourceGroups", "Resource Groups", "", RepeatResourceGroupsSchema(), option);
            lstContent.Add(schemaRepeatResourceGroup);
            return lstContent;
        }

        /// <summary>
        /// Each resource group entry is a single required Name field, returned flat without an
        /// accordion.
        /// </summary>
        private static List<ISchema> RepeatResourceGroupsSchema()
        {
            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Resource Group", "Name of the Azure resource group to monitor", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required" }));
            return lstContent;
        }

        /// <summary>
        /// Service Bus queue thresholds. They match GetMSMQQueues without the three listing
        /// checkboxes, so the same EvaluationType visibility rules apply to the Limit and Quota
        /// fields.
        /// </summary>
        private static List<ISchema> GetSBQueues()
        {
            var lstContentQueues = new List<ISchema>();

            // The options come from the same $AutoField.values.EvaluationType list, with key*1
            // making the selected value numeric.
            lstContentQueues.Add(new SchemaSelect("EvaluationType", "Count Evaluation Type", "The type of evaluation to use based on the queue depth", "(key*1) as value for (key,value) in $AutoField.values.EvaluationType"));
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above  on the queue to trigger Warning alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required." }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required." }));

            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningQuota", FieldType.Number, "Warning Count Limit %", "The percentage of messages to go above on the queue to trigger Warning alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required" }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorQuota", FieldType.Number, "Error Count Limit %", "The percentage of messages to go above on the queue to trigger Error alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required" }));

            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the queue to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the queue to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            // A new override defaults to PresetMaxNumberOfMessages, so only the absolute count
            // fields appear until the type is changed.
            var specificValue = new SpecificQueue { Name = string.Empty, WarningLimit = 0, ErrorLimit = 0, WarningTimeSpan = TimeSpan.Zero, ErrorTimeSpan = TimeSpan.Zero, EvaluationType = EvaluationType.PresetMaxNumberOfMessages };
            var schemaRepeatSpecific = new SchemaRepeat("SpecificQueues", "Specific Queue Settings", "", RepeatSpecificSBQueueSettingsSchema(), specificValue);
            lstContentQueues.Add(schemaRepeatSpecific);

            var excludeValue = new ExcludeFilter() { Filter = string.Empty };
            lstContentQueues.Add(new SchemaRepeat("ExcludeFilters", "Queue exclude filter", "Whether the agent should exclude all queues that have a matching name with RegEx", RepeatExcludeFilterSchema(), excludeValue));
            return lstContentQueues;
        }
        /// <summary>
        /// Per-queue Service Bus override. The queue is identified by two required keys,
        /// ServiceBusName and QueueName, followed by the same evaluation select and thresholds as
        /// GetSBQueues.
        /// </summary>
        private static List<ISchema> RepeatSpecificSBQueueSettingsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.accordion);

            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInputAttrMsgs("ServiceBusName", FieldType.Text, "Service Bus Name", "Name of the Service Bus", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("QueueName", FieldType.Text, "Queue Name", "Name of the Queue", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required." }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "Logical short description for the named connection string."));
            lstContent.Add(new SchemaSelect("EvaluationType", "Count Evaluation Type", "The type of evaluation to use based on the queue depth", "(key*1) as value for (key,value) in $AutoField.values.EvaluationType"));
            lstContent.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above  on the queue to trigger Warning alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the queue to trigger Error alert.", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PresetMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("WarningQuota", FieldType.Number, "Warning Count Limit %", "The percentage of messages to go above on the queue to trigger Warning alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Warning Count is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorQuota", FieldType.Number, "Error Count Limit %", "The percentage of messages to go above on the queue to trigger Error alert", new AttributeShowOnSelect("EvaluationType", ((int)EvaluationType.PercentageOfMaxNumberOfMessages).ToString(), ((int)EvaluationType.PresetMaxNumberOfMessagesInPercentageOfMax).ToString()), new MessageRequierd { required = "Error Count is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the queue to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the queue to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            // The header displays QueueName, not a Name field. For example, the second override of
            // the first entry reads ServiceBuses[0].SpecificQueues[1].QueueName.
            accordion.AddSchemaInContainer("accordionSpecificActiveSBQueues", "Name: {{$AutoField.this.ServiceBuses[$parent.$index].SpecificQueues[$index].QueueName}}", lstContent);
            return new List<ISchema> { accordion };
        }

        /// <summary>
        /// Builds topic thresholds as four required fields with no evaluation-type select, plus a
        /// repeat keyed "SpecificSBtopics" for per-topic overrides. The default override has a
        /// blank name and zero values.
        /// </summary>
        private static List<ISchema> GetSBTopics()
        {
            var lstContentQueues = new List<ISchema>();
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above  on the topic to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning Count is required." }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the topic to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error Count is required." }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the topic to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContentQueues.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the topic to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            var specificValue = new SpecificQueue { Name = string.Empty, WarningLimit = 0, ErrorLimit = 0, WarningTimeSpan = TimeSpan.Zero, ErrorTimeSpan = TimeSpan.Zero };
            var schemaRepeatSpecific = new SchemaRepeat("SpecificSBtopics", "Specific topic Settings", "", RepeatSpecificSBTopicSettingsSchema(), specificValue);
            lstContentQueues.Add(schemaRepeatSpecific);
            return lstContentQueues;
        }

        /// <summary>
        /// Per-topic override fields (name, description and the four thresholds), wrapped in an
        /// accordion for each entry.
        /// </summary>
        private static List<ISchema> RepeatSpecificSBTopicSettingsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.accordion);

            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the topic", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Name is required." }));
            lstContent.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "Logical short description for the named connection string."));
            lstContent.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Warning Count", "The number of messages to go above on the topic to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Error Count", "The number of messages to go above on the topic to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error Count is required." }));
            lstContent.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning TimeSpan", "The age of first message on the topic to trigger Warning alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Warning TimeSpan is required" }));
            lstContent.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error TimeSpan", "The age of first message on the topic to trigger Error alert.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Error TimeSpan is required" }));

            accordion.AddSchemaInContainer("accordionSpecificActiveSBtopics", "Name: {{$AutoField.this.ServiceBus[$parent.$index].SpecificSBtopics[$index].Name}}", lstContent);
            return new List<ISchema> { accordion };
        }

        #endregion

        /// <summary>
        /// Entry point: assembles the full schema and returns it as JSON. Tabs appear in the order
        /// added: ActiveMQ, MSMQ, Service Bus, Settings. Each call builds new objects, so the
        /// string can be regenerated at any time.
        /// </summary>
        public static string GetSchema()
        {
            var container = new AutoFieldsContainer();
            // The select fields read their option lists from $AutoField.values (EvaluationType and
            // CultureInfoList), and this StaticValues instance is what gets serialized under that
            // name.
            container.values = new StaticValues();
            // The list must exist before AddSchema runs, because AddSchema appends to
            // container.schema without checking it.
            container.schema = new List<ISchema>();
            var containerTab = new SchemaContainers(ContainerType.tabset);
            containerTab.AddSchemaInContainer("tabActiveMQs", "ActiveMQ Brokers", GetActiveMQConnections());
            containerTab.AddSchemaInContainer("tabMSMQ", "MSMQ", GetMSMQConnections());
            containerTab.AddSchemaInContainer("tabServiceBus", "Service Bus", GetServiceBusConnections());
            containerTab.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            // The single top-level tabset becomes the only element of container.schema.
            container.AddSchema(containerTab);
            // Serialized with Json.NET's default settings, so property names such as values and
            // schema appear exactly as declared on AutoFieldsContainer.
            return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// Settings tab: a required Environment text, a Debug checkbox, and a CultureInfo select.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var lstContent = new List<ISchema>();
            lstContent.Add(new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment", "The type of target Environment (Test/Prod/QA)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Environment is required" }));
            lstContent.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));
            // Unlike the EvaluationType selects, this one uses plain (key) with no *1, so the
            // chosen culture is stored as the string key from $AutoField.values.CultureInfoList.
            lstContent.Add(new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));
            return lstContent;
        }

        /// <summary>
        /// Private extension method, used only within this class, that appends one schema node to
        /// the container's top-level list.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            // A null container.schema would throw NullReferenceException here, which is why
            // GetSchema assigns the list first.
            container.schema.Add(schema);
        }

        /// <summary>
        /// 	Add Attribute for if and in case one field shows other fields
        /// </summary>
        public class AttributeShowOnSelect : IAttribute
        {
            /// <summary>
            /// Takes the key of a select field and two allowed values, and produces an ngShow
            /// expression that shows the field when the select equals either value. The values are
            /// inserted as written, so passing numbers as text (as every caller here does) compares
            /// them as numeric literals.
            /// </summary>
            public AttributeShowOnSelect(string select, string selectValue, string selectValue2)
            {
                // {0} appears twice, so the select key is repeated in both comparisons. For
                // example, select "EvaluationType" with values A and B yields
                // "$data.EvaluationType == A || $data.EvaluationType == B".
                ngShow = string.Format("$data.{0} == {1} || $data.{0} == {2}", select, selectValue, selectValue2);
                // required is always true whatever the values; only the ngShow expression differs
                // between instances.
                required = true;
            }
            /// <summary>
            /// 	An expression that is used on ng-show
            /// </summary>
            public string ngShow { get; set; }

            /// <summary>
            /// 	Gets or sets a value indicating whether the field is required
            /// </summary>
            public bool required { get; set; }
        }
    }
}
