/*
 * Builds the JSON form description that a remote configuration UI renders to edit the RabbitMQ
 * monitor agent's settings. GetSchema is the only public method. It nests a Tabs container holding
 * a repeatable Brokers section and a general Settings tab, then serializes the whole
 * AutoFieldsContainer with Json.NET. Each broker item is an accordion whose inner tabs come from
 * helpers that return fresh ISchema lists. The same limit builders are reused with a path prefix
 * for broker-wide settings and with an empty prefix inside repeated per-queue or per-node items.
 * Two nested attribute classes produce ngShow expressions that show inputs only when a matching
 * evaluation type is selected.
 */
using CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;

namespace CYNOVIK.MonitorAgent.RabbitMQ.Helpers
{
    /// <summary>
    /// Holds no state: every call to GetSchema builds all schema objects from scratch, so no schema
    /// instance is shared between calls.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Field names used throughout, such as Name, APIUri, QueueQuota or SpecificQueues, line up
        /// with the property names of QueueManager and the other models passed to SchemaRepeat. A
        /// property rename has to be repeated in these strings.
        /// </summary>
        public static string GetSchema()
        {
            // schema starts as an empty list because the AddSchema extension appends to it without
            // creating it. The select option expressions read lists under $AutoField.values, such
            // as CultureInfoList and EvaluationType, and this is the values object that gets
            // serialized.
            var container = new AutoFieldsContainer
            {
                schema = new List<ISchema>(),
                values = new MQStaticValues()
            };

            // Top-level tab strip: the first tab holds the single Brokers repeat, the second the
            // general settings.
            var tabs = new SchemaContainers(ContainerType.Tabs);
            tabs.AddSchemaInContainer("tabRabbitMQ", "RabbitMQ", GetActiveMQConnections());
            
            // These settings sit at the root of the model rather than under a broker, so their
            // names carry no prefix. The CultureInfo select uses (key) without *1, so its stored
            // value stays the key as given rather than being turned into a number.
            var tabSettingsContainer = new List<ISchema>
                {
                    new SchemaInputAttrMsgs("Environment", FieldType.String, "Environment", "The Environment (Test/Prod/QA)", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Environment is required" }),
                    new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"),
                    new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList")
                };

            tabs.AddSchemaInContainer("tabSettings", "Settings", tabSettingsContainer);

            // Only the tabs container is added at the root; every other schema is nested below it.
            container.AddSchema(tabs);
            // Json.NET writes public properties under their declared names by default, so the
            // lowercase ngShow, required, min and max of the attribute classes appear verbatim in
            // the JSON.
            return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// Produces the Brokers repeat: one repeated item per monitored broker, each built from
        /// RepeatBrokersSchema and paired with the QueueManager below.
        /// </summary>
        private static ISchema GetActiveMQConnections()
        {
            // Model for a new broker entry. The queue time spans are one and two days. Json.NET
            // writes TimeSpan in its constant string form, so one day becomes 1.00:00:00, matching
            // the days.hours:minutes:seconds format the time span inputs describe. Disk and memory
            // start at EvaluationType.None, while their limit inputs only show for Fixed or
            // Percent. The empty lists give the nested repeats a collection to add to.
            var repeatFields = new QueueManager
            {
                Name = "Name",
                Username = "",
                Password = "",
                APIUri = "http://localhost:15672",
                QueueQuota = new QuotaTimeLimit
                {
                    WarningTimeSpan = new TimeSpan(1,0,0,0),
                    ErrorTimeSpan = new TimeSpan(2, 0, 0, 0),
                    ErrorLimit = 0,
                    WarningLimit = 0
                },
                FreeDisk = new QuotaTimeLimit
                {
                    EvaluationType = EvaluationType.None,
                    WarningLimit = 0,
                    ErrorLimit = 0
                },
                FreeMemory = new QuotaTimeLimit
                {
                    EvaluationType = EvaluationType.None,
                    WarningLimit = 0,
                    ErrorLimit = 0
                },
                SpecificQueues = new List<SpecificQueue>(),
                SpecificFreeDisk = new List<SpecificFreeDisk>(),
                SpecificFreeMemory = new List<SpecificFreeMemory>(),
                ExcludeFilters = new List<ExcludeFilter>()
            };

            // The empty third argument is the description; the accordion title in
            // RepeatBrokersSchema reads each item's Name through $index.
            return new SchemaRepeat("Brokers", "Brokers", "", RepeatBrokersSchema(), repeatFields);
        }

        /// <summary>
        /// Item schema for one broker: a single accordion containing Connection, Disk, Memory and
        /// Queues tabs. Field names inside are written relative to the broker item, so the
        /// QueueQuota. prefix refers to that broker's QueueQuota.
        /// </summary>
        static List<ISchema> RepeatBrokersSchema()
        {
            var schema = new List<ISchema>();

            var accordion = new SchemaContainers(ContainerType.Accordion);

            var accordionManagerSettings = new List<ISchema>();

            var accordionSpecificTabs = new SchemaContainers(ContainerType.Tabs);
            accordionSpecificTabs.AddSchemaInContainer("tabConnection", "Connection", GetConnection());
            accordionSpecificTabs.AddSchemaInContainer("tabDisk", "Disk", FreeDiskSettings());
            accordionSpecificTabs.AddSchemaInContainer("tabMemory", "Memory", FreeMemorySettings());
            accordionSpecificTabs.AddSchemaInContainer("tabQueues", "Queues", GetQueues());

            accordionManagerSettings.Add(accordionSpecificTabs);

            // The {{...}} title is evaluated per repeated item. $index is the broker's position,
            // so the header shows that broker's Name.
            accordion.AddSchemaInContainer("accordionServer", "Broker: {{$AutoField.this.Brokers[$index].Name}}", accordionManagerSettings);

            schema.Add(accordion);

            return schema;
        }

        /// <summary>
        /// Connection inputs match QueueManager's Name, APIUri, Username and Password; only the
        /// password uses FieldType.Password.
        /// </summary>
        private static List<ISchema> GetConnection()
        {
            var queueManagerConnectionContainer = new List<ISchema>
                {
                    new SchemaInputAttrMsgs("Name", FieldType.String, "Display name", "Display name of the Broker", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Broker name is required" }),
                    new SchemaInputAttrMsgs("APIUri", FieldType.String, "API Uri", "Address to the management URI. Ex: http://localhost:15672/api", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Address is required" }),
                    new SchemaInputAttrMsgs("Username", FieldType.String, "User name", "User name to connect to the Broker", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "User name is required" }),
                    new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "Password to connect to the Broker", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Password is required" })
                };
            return queueManagerConnectionContainer;
        }

        /// <summary>
        /// Queue tab, in display order: broker-wide queue limits under QueueQuota, then per-queue
        /// overrides, then regex exclude filters.
        /// </summary>
        private static List<ISchema> GetQueues()
        {
            var queuesContainer = new List<ISchema>();

            queuesContainer.AddRange(LimitSettings("QueueQuota."));

            // New per-queue items start with zero limits and zero time spans, which Json.NET
            // writes as 00:00:00.
            var queueDefaultValues = new SpecificQueue
            {
                Name = String.Empty,
                WarningLimit = 0,
                ErrorLimit = 0,
                WarningTimeSpan = TimeSpan.Zero,
                ErrorTimeSpan = TimeSpan.Zero
            };

            var specificQueueSettings = new SchemaRepeat("SpecificQueues", "Specific Queue Settings", "",
                                                         RepeatSpecificQueueSettingsSchema(), queueDefaultValues);

            queuesContainer.Add(specificQueueSettings);

            var excludeFilterDefaultValues = new ExcludeFilter
            {
                Filter = String.Empty
            };

            // Each filter item holds a single regex input, built by RepeatExcludeFilterSchema and
            // marked required.
            var excludeFilterSettings = new SchemaRepeat("ExcludeFilters","Queue exclude filter","Whether the agent should exclude all queues that have a matching name with RegEx",
                                                         RepeatExcludeFilterSchema(), excludeFilterDefaultValues);

            queuesContainer.Add(excludeFilterSettings);

            return queuesContainer;
        }

        /// <summary>
        /// Disk tab: broker-wide limits under FreeDisk, then per-node overrides. The disk builder
        /// has only MB limits and no percentage inputs.
        /// </summary>
        static List<ISchema> FreeDiskSettings()
        {
            var diskSettingsContainer = new List<ISchema>();

            diskSettingsContainer.AddRange(FreeDiskLimitSettings("FreeDisk.", "disk space"));

            // New node items come from FreeDiskSpecificModel, so they start in Fixed mode with
            // their 1024 and 2048 MB limits visible, unlike the broker-wide FreeDisk, which starts
            // at None.
            var freeDiskSpecificSettings = new SchemaRepeat("SpecificFreeDisk", "Specific nodes", "", RepeatFreeDiskSpecificsSchema(), FreeDiskSpecificModel());
            
            diskSettingsContainer.Add(freeDiskSpecificSettings);

            return diskSettingsContainer;
        }

        /// <summary>
        /// Memory tab with the same layout as the disk tab; its limit builder adds percentage
        /// inputs.
        /// </summary>
        static List<ISchema> FreeMemorySettings()
        {
            var memorySettingsContainer = new List<ISchema>();

            memorySettingsContainer.AddRange(FreeMemoryLimitSettings("FreeMemory.", "memory space"));

            // New node items come from FreeMemorySpecificModel, which selects Percent. In that
            // mode the WarningQuota and ErrorQuota inputs show, and the WarningLimit and
            // ErrorLimit inputs holding 512 and 1024 stay hidden.
            var freeMemorySpecificSettings = new SchemaRepeat("SpecificFreeMemory", "Specific nodes", "", RepeatMemorySpecificsSchema(), FreeMemorySpecificModel());
            
            memorySettingsContainer.Add(freeMemorySpecificSettings);

            return memorySettingsContainer;
        }

        /// <summary>
        /// name is a path prefix including its trailing dot, or empty inside repeat items; text
        /// only fills the select's description. Example: name "FreeDisk." yields
        /// FreeDisk.EvaluationType, FreeDisk.WarningLimit and FreeDisk.ErrorLimit.
        /// </summary>
        static List<ISchema> FreeDiskLimitSettings(string name, string text)
        {
            var limitSettingContainer = new List<ISchema>();

            limitSettingContainer.Add(new SchemaSelect(String.Format("{0}EvaluationType", name), "Evaluation Type", String.Format("The type of Evaluation for the free {0}", text),
                                                       "(key*1) as value for (key,value) in $AutoField.values.FreeDiskEvaluationType"));

            // Shown only when the select equals Fixed. The (int) cast and ToString put the enum's
            // numeric value into the ngShow expression, which is why the select stores numbers
            // through key*1. Allowed range is 0 to int.MaxValue.
            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}WarningLimit", name), FieldType.Int, "Warning Limit (MB)", "The minimum of free disk space before the RabbitMQ disk limit is reached and a Warning alert is triggered. Ex. RabbitMQ disk limit is 5GB and Warning Limit is 2GB will trigger a Warning alert when less then 7GB is free",
                                                              new AttributeMaxMinShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Fixed).ToString()) {min = 0, max = int.MaxValue},
                                                              new MessageRequierd { required = "Warning Limit is required" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}ErrorLimit", name), FieldType.Int, "Error Limit (MB)", "The minimum of free disk space before the RabbitMQ disk limit is reached and an Error alert is triggered. Ex. RabbitMQ disk limit is 5GB and Error Limit is 2GB will trigger an Error alert when less then 7GB is free",
                                                              new AttributeMaxMinShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Fixed).ToString()) {min = 0, max = int.MaxValue},
                                                              new MessageRequierd { required = "Error Limit is required" }));
            return limitSettingContainer;
        }

        /// <summary>
        /// Same as the disk builder plus WarningQuota and ErrorQuota, so one select switches
        /// between two MB inputs (Fixed) and two percent inputs (Percent).
        /// </summary>
        static List<ISchema> FreeMemoryLimitSettings(string name, string text)
        {
            var limitSettingContainer = new List<ISchema>();

            limitSettingContainer.Add(new SchemaSelect(String.Format("{0}EvaluationType", name), "Evaluation Type", String.Format("The type of Evaluation for the free {0}", text),
                                                       "(key*1) as value for (key,value) in $AutoField.values.FreeMemoryEvaluationType"));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}WarningLimit", name), FieldType.Int, "Warning Limit (MB)", "The minimum of free memory before the RabbitMQ memory limit is reached and a Warning alert is triggered. Ex. RabbitMQ memory limit is 6GB and Warning Limit is 1GB will trigger a Warning alert when more then 5GB memory is used",
                                                              new AttributeMaxMinShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Fixed).ToString()) {min = 0, max = int.MaxValue},
                                                              new MessageRequierd { required = "Warning Limit is required" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}ErrorLimit", name), FieldType.Int, "Error Limit (MB)", "The minimum of free memory before the RabbitMQ memory limit is reached and an Error alert is triggered. Ex. RabbitMQ memory limit is 6GB and Error Limit is 1GB will trigger an Error alert when more then 5GB memory is used",
                                                              new AttributeMaxMinShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Fixed).ToString()) {min = 0, max = int.MaxValue},
                                                              new MessageRequierd { required = "Error Limit is required" }));

            // Percent-only inputs, using the same 0 to int.MaxValue range as the MB inputs.
            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}WarningQuota", name), FieldType.Int, "Warning Limit %", "The minimum of free memory of RabbitMQ memory limit in percent before triggering a Warning alert. Ex. RabbitMQ memory limit is 6GB and Warning Limit is 10%, when used memory reaches 5,4GB a Warning alert is triggered",
                                                              new AttributeMaxMinShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Percent).ToString()) {min = 0, max = int.MaxValue},
                                                              new MessageRequierd { required = "Warning Limit is required" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}ErrorQuota", name), FieldType.Int, "Error Limit %", "The minimum of free memory of RabbitMQ memory limit in percent before triggering an Error alert. Ex. RabbitMQ memory limit is 6GB and Error Limit is 10 %, when used memory reaches 5,4GB an Error alert is triggered",
                                                              new AttributeMaxMinShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Percent).ToString()) {min = 0, max = int.MaxValue},
                                                              new MessageRequierd { required = "Error Limit is required" }));
            return limitSettingContainer;
        }

        /// <summary>
        /// Item schema for one per-node disk override: a required node Name and the disk limits
        /// with an empty prefix, so the fields sit directly on the FreeLimit item.
        /// </summary>
        static List<ISchema> RepeatFreeDiskSpecificsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.Accordion);

            var accordionFreeDiskSpecificSettings = new List<ISchema>
                {
                    new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the node for this specific e.g. rabbit@node1", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Name is required" })
                };

            accordionFreeDiskSpecificSettings.AddRange(FreeDiskLimitSettings("", "disk space"));

            // This accordion is nested inside the Brokers repeat, so $parent.$index is the
            // broker's position and $index the node's. For example, the second node of the first
            // broker reads Brokers[0].SpecificFreeDisk[1].Name.
            accordion.AddSchemaInContainer("accordionFreeDiskSpecifics", "Specific Nodes: {{$AutoField.this.Brokers[$parent.$index].SpecificFreeDisk[$index].Name}}", accordionFreeDiskSpecificSettings);

            var schema = new List<ISchema> {accordion};

            return schema;
        }

        /// <summary>
        /// Same shape as the disk node schema, built with the memory limit builder and the
        /// SpecificFreeMemory path.
        /// </summary>
        static List<ISchema> RepeatMemorySpecificsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.Accordion);

            var accordionFreeMemorySpecificSettings = new List<ISchema>
                {
                    new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the node for this specific e.g. rabbit@node1", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Name is required" })                
                };

            accordionFreeMemorySpecificSettings.AddRange(FreeMemoryLimitSettings("", "memory space"));

            accordion.AddSchemaInContainer("accordionFreeMemorySpecifics", "Specific Nodes: {{$AutoField.this.Brokers[$parent.$index].SpecificFreeMemory[$index].Name}}", accordionFreeMemorySpecificSettings);

            var schema = new List<ISchema> {accordion};

            return schema;
        }

        /// <summary>
        /// Default for new per-node disk items: Fixed, with a 1024 MB warning and a 2048 MB error
        /// limit.
        /// </summary>
        static FreeLimit FreeDiskSpecificModel() 
        {
            return new FreeLimit
                {
                    EvaluationType = EvaluationType.Fixed,
                    WarningLimit = 1024,
                    ErrorLimit = 2048
                };
        }

        /// <summary>
        /// Default for new per-node memory items: Percent is selected, while the values set are the
        /// MB limits.
        /// </summary>
        static FreeLimit FreeMemorySpecificModel()
        {
            return new FreeLimit
            {
                EvaluationType = EvaluationType.Percent,
                WarningLimit = 512,
                ErrorLimit = 1024
            };
        }

        /// <summary>
        /// Item schema for a per-queue override: a required queue Name, an optional Description,
        /// then the full queue limit set with an empty prefix.
        /// </summary>
        static List<ISchema> RepeatSpecificQueueSettingsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.Accordion);

            var accordionSpecificQueueManagerQueueSettings = new List<ISchema>
                {
                    new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the Queue", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Name is required." }),
                    new SchemaInput("Description",FieldType.Text, "Description", "Logical short description for the named node")
                };

            accordionSpecificQueueManagerQueueSettings.AddRange(LimitSettings(""));

            // The title path uses $parent.$index for the broker and $index for the queue, as in
            // the node accordions.
            accordion.AddSchemaInContainer("accordionSpecificQueueManagerQueues", "Name: {{$AutoField.this.Brokers[$parent.$index].SpecificQueues[$index].Name}}",
                                           accordionSpecificQueueManagerQueueSettings);

            var schema = new List<ISchema> {accordion};

            return schema;
        }

        /// <summary>
        /// Queue limit inputs shared by the broker-wide QueueQuota block and by per-queue items.
        /// Count inputs show for Fixed or ComesFirst and percentage inputs for Percent or
        /// ComesFirst, so ComesFirst shows all four. Both time spans always show and are required.
        /// </summary>
        static List<ISchema> LimitSettings(string name)
        {
            var limitSettingContainer = new List<ISchema>();
            
            // key*1 multiplies the option key by one, which in JavaScript turns a string key into
            // a number so that it compares with the integers in the ngShow expressions.
            limitSettingContainer.Add(new SchemaSelect(String.Format("{0}EvaluationType", name), "Count Evaluation Type","The type of evaluation to use based on the queue depth",
                                                       "(key*1) as value for (key,value) in $AutoField.values.EvaluationType"));

            // Unlike the disk and memory builders, these use AttributeShowOnSelect, which accepts
            // two select values and carries no min or max.
            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}WarningLimit", name), FieldType.Int,"Warning Count", "The number of messages to go above on the queue to trigger Warning alert",
                                                              new AttributeShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Fixed).ToString(),((int)EvaluationType.ComesFirst).ToString()),
                                                              new MessageRequierd { required = "Warning Limit is required" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}ErrorLimit", name), FieldType.Int,"Error Count", "The number of messages to go above on the queue to trigger Error alert",
                                                              new AttributeShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Fixed).ToString(),((int)EvaluationType.ComesFirst).ToString()),
                                                              new MessageRequierd { required = "Error Limit is required" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}WarningQuota", name), FieldType.Int, "Warning Count Limit %", "The percentage of messages to go above on the queue to trigger Warning alert",
                                                              new AttributeShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Percent).ToString(),((int)EvaluationType.ComesFirst).ToString()),
                                                              new MessageRequierd { required = "Warning Quota is required" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}ErrorQuota", name), FieldType.Int,"Error Count Limit %", "The percentage of messages to go above on the queue to trigger Error alert",
                                                              new AttributeShowOnSelect(String.Format("{0}EvaluationType", name), ((int)EvaluationType.Percent).ToString(),((int)EvaluationType.ComesFirst).ToString()),
                                                              new MessageRequierd { required = "Error Quota is required" }));

            // The time span is entered as a plain string; the help text gives its
            // days.hours:minutes:seconds form.
            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}WarningTimeSpan", name), FieldType.String, "Warning Time Span",
                                                              "The longest allowed timespan for the oldest message (days.hours:minutes:seconds e.g 7.12:30:59)",
                                                              new AttributeRequierd { required = true },
                                                              new MessageRequierd { required = "Warning Time Span" }));

            limitSettingContainer.Add(new SchemaInputAttrMsgs(String.Format("{0}ErrorTimeSpan", name), FieldType.String, "Error Time Span",
                                                              "The longest allowed timespan for the oldest message (days.hours:minutes:seconds e.g 7.12:30:59)",
                                                              new AttributeRequierd { required = true },
                                                              new MessageRequierd { required = "Error Time Span" }));
            return limitSettingContainer;
        }

        /// <summary>
        /// One required regex input per ExcludeFilter item.
        /// </summary>
        static List<ISchema> RepeatExcludeFilterSchema()
        {
            var schema = new List<ISchema>
                {
                    new SchemaInputAttrMsgs("Filter", FieldType.String, "Filter expression", "RegEx filter to exclude will remove all with a matched queue name", new AttributeRequierd{required = true},
                                            new MessageRequierd { required = "Filter is required" })
                };
            return schema;
        }

        /// <summary>
        /// Private extension used only by GetSchema; it appends to container.schema, so that list
        /// must already exist.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

        /// <summary>
        /// IAttribute whose ngShow expression shows a field when the select at path select holds
        /// either of two values; required is always set.
        /// </summary>
        public class AttributeShowOnSelect : IAttribute
        {
            public AttributeShowOnSelect(string select, string selectValue, string selectValue2)
            {
                // Example: select "QueueQuota.EvaluationType" with values a and b gives
                // "$data.QueueQuota.EvaluationType == a || $data.QueueQuota.EvaluationType == b".
                ngShow = String.Format("$data.{0} == {1} || $data.{0} == {2}", select, selectValue, selectValue2);
                // Set regardless of the values, so every field using this attribute is emitted
                // with required true, hidden or not.
                required = true;
            }

            public string ngShow { get; set; }
            public bool required { get; set; }
        }

        /// <summary>
        /// Single-value variant that also carries min and max, which callers set through object
        /// initializers after construction.
        /// </summary>
        public class AttributeMaxMinShowOnSelect : IAttribute
        {
            public AttributeMaxMinShowOnSelect(string select, string selectValue)
            {
                // For example, "$data.FreeDisk.EvaluationType == n", where n is the numeric value
                // of the chosen EvaluationType.
                ngShow = String.Format("$data.{0} == {1}", select, selectValue);
                required = true;
            }

            public string ngShow { get; set; }
            public bool required { get; set; }
            /// <summary>
            /// Both max and min default to 0 when an initializer leaves them out.
            /// </summary>
            public int max { get; set; }
            public int min { get; set; }
        }
    }
}
