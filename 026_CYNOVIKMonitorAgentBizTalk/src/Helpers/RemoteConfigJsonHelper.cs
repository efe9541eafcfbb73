/*
 * Builds the JSON description of the agent's remote configuration form and returns it as one
 * string from GetSchema. GetSchema fills an AutoFieldsContainer with a single tab container
 * holding five tabs: BizTalk, Health Check, Instances, Tracking and Settings, each a list of field
 * schemas. The Instances and Tracking tabs nest a further tab container. The private helpers each
 * return a new List<ISchema> for one nested tab or one repeated row, and the repeated-row helpers
 * wrap their fields in an accordion container. Nothing is cached or kept between calls, so every
 * call builds and serializes a new object graph with Newtonsoft.Json.
 */
namespace CYNOVIK.MonitorAgent.BizTalk.Helpers
{
    using System.Collections.Generic;
    using CYNOVIK.MonitorAgent.BizTalk.Models;
    using CYNOVIK.MonitorAgent.BizTalk.Models.Settings;

    using VALRITO.Models.Generic.AutoFields;
    using VALRITO.Models.Generic.AutoFields.Attributes;
    using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Messages;
    using VALRITO.Models.Generic.AutoFields.Schemas;
    using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Types;

    using Newtonsoft.Json;

    /// <summary>
    /// Stateless holder of schema builders; GetSchema is the only public member, and the private
    /// methods each build a piece of the schema.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        //////START SCHEMA/////

        public static string GetSchema()
        {
            var autoFieldsContainer = new AutoFieldsContainer();
            // AddSchema appends straight to this list near the end of the method, so the list has
            // to exist before that call.
            autoFieldsContainer.schema = new List<ISchema>();
            // The PortType select in the per-service rows builds its options from
            // $AutoField.values.PortType, which names this values slot.
            autoFieldsContainer.values = new BizTalkStaticValues();

            // Top-level container of type Tab. Each AddSchemaInContainer call on it adds one tab
            // with an id, a title and its field list. The five tab ids used on it are all
            // distinct. The whole container becomes the root's only schema entry.
            var bizTalkContainers = new SchemaContainers(ContainerType.Tab);

            // BizTalk Tab

            var bizTalkTabSchemas = new List<ISchema>();

            // SchemaInputAttrMsgs takes the field name, field type, label, help text, one
            // attribute and one message set. AttributeRequierd with required = true is paired with
            // the MessageRequierd text for that rule.
            bizTalkTabSchemas.Add(
                new SchemaInputAttrMsgs(
                "ConnectionString",
                FieldType.String,
                "Connection String",
                "Connection String to the BizTalk management database (BizTalkMgmtDb)",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Connection String is required" }));

            // Repeated list of filter rows. RepeatFilterSchema supplies the per-row field list
            // with its own help text, and the last argument is the default item, a BizTalkFilter
            // with an empty Filter.
            bizTalkTabSchemas.Add(new SchemaRepeat("ApplicationFilters", "BizTalk Application(s) exclude filter", string.Empty, RepeatFilterSchema("Whether the agent should exclude all Resources that belongs to Applications that have a matching name with RegEx"), new BizTalkFilter { Filter = string.Empty }));
            bizTalkTabSchemas.Add(new SchemaRepeat("ResourceFilters", "BizTalk Resources(s) exclude filter", string.Empty, RepeatFilterSchema("Whether the agent should exclude all Resources that have a matching name with RegEx"), new BizTalkFilter { Filter = string.Empty }));

            bizTalkContainers.AddSchemaInContainer("tabBizTalk", "BizTalk", bizTalkTabSchemas);

            // Health Check Tab

            var healthCheckTabSchema = new List<ISchema>();
            // Health Check names are dotted paths under HealthCheckConfiguration, with one
            // Warning/Error pair per check. Renaming any segment changes the key written into the
            // JSON.
            healthCheckTabSchema.Add(
                new SchemaInputAttrMsgs(
                "HealthCheckConfiguration.OrphanedInstances.WarningThreshold",
                FieldType.Int,
                "Orphaned DTA Service Instance - Warning Threshold",
                "The number of Orphaned DTA Service Instances required to trigger Warning alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning threshold is required" }));

            healthCheckTabSchema.Add(
                new SchemaInputAttrMsgs(
                "HealthCheckConfiguration.OrphanedInstances.ErrorThreshold",
                FieldType.Int,
                "Orphaned DTA Service Instance - Error Threshold",
                "The number of Orphaned DTA Service Instances required to trigger Error alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error threshold is required" }));

            healthCheckTabSchema.Add(
                 new SchemaInputAttrMsgs(
                 "HealthCheckConfiguration.MessagesWithNegativeRefCount.WarningThreshold",
                 FieldType.Int,
                 "Messages With Negative Ref Count - Warning Threshold",
                 "The number of messages with negative ref count required to trigger Warning alert",
                 new AttributeRequierd { required = true },
                 new MessageRequierd { required = "Warning threshold is required" }));

            healthCheckTabSchema.Add(
                new SchemaInputAttrMsgs(
                "HealthCheckConfiguration.MessagesWithNegativeRefCount.ErrorThreshold",
                FieldType.Int,
                "Messages With Negative Ref Count - Error Threshold",
                "The number of messages with negative ref count required to trigger Error alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error threshold is required" }));

            healthCheckTabSchema.Add(
                new SchemaInputAttrMsgs(
                "HealthCheckConfiguration.MessagesWithoutRefCount.WarningThreshold",
                FieldType.Int,
                "Messages Without Ref Count - Warning Threshold",
                "The number of messages without ref count required to trigger Warning alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning threshold is required" }));

            healthCheckTabSchema.Add(
                new SchemaInputAttrMsgs(
                "HealthCheckConfiguration.MessagesWithoutRefCount.ErrorThreshold",
                FieldType.Int,
                "Messages Without Ref Count - Error Threshold",
                "The number of messages without ref count required to trigger Error alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error threshold is required" }));

            // ThrottlingLimit has only a warning field, unlike the three checks above, which each
            // have a warning and an error field. Its unit, per the help text, is minutes.
            healthCheckTabSchema.Add(
                new SchemaInputAttrMsgs(
                "HealthCheckConfiguration.ThrottlingLimit.WarningThreshold",
                FieldType.Int,
                "Throttling Limit, Warning Threshold",
                "The throttling limit in minutes before warning is triggered",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning threshold is required" }));

            bizTalkContainers.AddSchemaInContainer("tabHealthCheck", "Health Check", healthCheckTabSchema);

            // Instances Tab

            var instancesTabSchema = new List<ISchema>();

            // Suspended and active instances
            var suspendedInstancesThresholdContainer = new SchemaContainers(ContainerType.Tab);
            // The Instances tab holds a nested Tab container rather than fields directly.
            // Suspended and active thresholds are its two sub-tabs, and each comes from its own
            // helper.
            suspendedInstancesThresholdContainer.AddSchemaInContainer("tabSuspendedInstances", "Suspended instances threshold", GetSuspendedInstancesThresholdTab());
            suspendedInstancesThresholdContainer.AddSchemaInContainer("tabActiveInstances", "Active instances threshold", GetActiveInstancesThresholdTab());
            instancesTabSchema.Add(suspendedInstancesThresholdContainer);

            bizTalkContainers.AddSchemaInContainer("tabInstances", "Instances", instancesTabSchema);

            // Tracking Tab

            var trackingTabSchema = new List<ISchema>();

            // Created as ContainerType.Tab with a single Pipelines sub-tab built by
            // GetTrackingPipelinesTab.
            var trackingAccordionContainer = new SchemaContainers(ContainerType.Tab);
            trackingAccordionContainer.AddSchemaInContainer("tabPipelines", "Pipelines", GetTrackingPipelinesTab());

            trackingTabSchema.Add(trackingAccordionContainer);

            bizTalkContainers.AddSchemaInContainer("tabTracking", "Tracking", trackingTabSchema);

            // Settings Tab

            var settingTabSchema = new List<ISchema>();

            // Environment is a required free-text field. The checkboxes below are built without
            // any attribute or message, so none of them is marked required.
            settingTabSchema.Add(
                new SchemaInputAttrMsgs(
                "Environment",
                FieldType.String,
                "Environment",
                "The Environment (Test/Prod/QA)",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Environment is required" }));

            settingTabSchema.Add(
                new SchemaCheckbox(
                    "Debug",
                    "Debug",
                    "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));

            settingTabSchema.Add(
                new SchemaCheckbox(
                    "UseMonitorAgentDatabase",
                    "Use Monitor Agent Database",
                    "When enabled, the agent will enable metrics"));

            // AttrShowRequierdOnCheckbox receives the name of the UseMonitorAgentDatabase checkbox
            // above, so the two are linked only by that string and renaming either side breaks the
            // link. The default connection string appears only inside the help text and is not set
            // as a value here.
            settingTabSchema.Add(new SchemaInputAttrMsgs(
                "MonitorAgentConnectionString",
                FieldType.String,
                "Monitor Agent Database Connection String",
                "Connection String to the database where the Monitor Agent can store information (default is 'Server=localhost;Database=IM_MonitorAgent_BizTalk;Integrated Security=SSPI;Connection Timeout=60')",
                new AttrShowRequierdOnCheckbox("UseMonitorAgentDatabase"), 
                new MessageRequierd { required = "Connection String is required" }));

            settingTabSchema.Add(new SchemaCheckbox("UseDetailedDescription", "Include detailed description", "Whether the agent should add detailed description to resources. This increases the amount of data sent between BizTalk Agent and Integration Manager"));
            // The per-application and per-service row attributes read this setting through
            // $AutoField.this.SuspendedInstancesByService, so this name has to stay in step with
            // those expressions.
            settingTabSchema.Add(new SchemaCheckbox("SuspendedInstancesByService", "List suspended instances by service name", "This options should in most cases only be used for non enterprise versions of BizTalk"));
            settingTabSchema.Add(new SchemaCheckbox("SuspendedMessagesBodyVisibility", "Enable download and visibility of body for suspended messages", "To be used when granting access to suspended message body"));
            settingTabSchema.Add(new SchemaCheckbox("SuspendedMessagesContextVisibility", "Enable download and visibility of context for suspended messages", "To be used when granting access to suspended message context"));

            bizTalkContainers.AddSchemaInContainer("tabSettings", "Settings", settingTabSchema);

            // Called as a plain static method. It adds the whole tab container as the root's
            // single schema entry before serialization.
            AddSchema(autoFieldsContainer, bizTalkContainers);

            // No settings argument is passed, so Json.NET's default serializer settings apply to
            // the whole object graph.
            return JsonConvert.SerializeObject(autoFieldsContainer);
        }

        /// <summary>
        /// Builds the single required Filter field used inside each filter row. The description
        /// parameter lets the application and resource filters share this builder with different
        /// help text; when it is omitted, an empty string becomes the help text.
        /// </summary>
        private static List<ISchema> RepeatFilterSchema(string description = "")
        {
            var filterSchema = new List<ISchema>();
            filterSchema.Add(new SchemaInputAttrMsgs(
               "Filter",
               FieldType.String,
               "Filter expression",
               description,
               new AttributeRequierd { required = true },
               new MessageRequierd { required = "Filter is required" }));

            return filterSchema;
        }

        /// <summary>
        /// Extension-style helper that appends to container.schema. It assumes that list was
        /// already created, as GetSchema does first.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

        /// <summary>
        /// Adds an integer ApplicationId field, optionally prefixed by a parent path. Example:
        /// parrentObjectName "Parent" gives the name "Parent.ApplicationId", while null, empty or
        /// whitespace gives just "ApplicationId". The required message is attached in every case.
        /// </summary>
        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null, IAttribute otherAttrThanDefault = null)
        {
            string str = string.Empty;

            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                str = string.Format("{0}.", parrentObjectName);
            }

            // A null attribute falls back to required = true. Passing any other attribute replaces
            // that default entirely.
            if (otherAttrThanDefault == null)
            {
                otherAttrThanDefault = new AttributeRequierd { required = true };
            }

            schema.Add(new SchemaInputAttrMsgs(str + "ApplicationId", FieldType.Int, "Application Id", "Enter the Id of an Application to assign an Application to the Resources", otherAttrThanDefault, new MessageRequierd { required = "Application Id is required" }));
        }

        /// <summary>
        /// Pipelines sub-tab with two checkboxes and no further attributes, so neither is required.
        /// </summary>
        private static List<ISchema> GetTrackingPipelinesTab()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaCheckbox("PipelineWarnForMissingTracking", "Warn for missing tracking", "When enabled, the agent will evaluate the tracking for pipelines and warn if tracking status for 'Port start and end events' or 'Message send and receive events' is disabled"));
            schemas.Add(new SchemaCheckbox("PipelineWarnForFullMissingTracking", "Warn for full missing tracking", "When enabled, the agent will evaluate the tracking for pipelines and warn if tracking status for 'Message before pipeline processing' or 'Message after pipeline processing' is disabled"));

            return schemas;
        }

        /// <summary>
        /// Global suspended-instance thresholds: counts are Int fields and time spans are String
        /// fields, all required. A repeat of per-application overrides follows them.
        /// </summary>
        private static List<ISchema> GetSuspendedInstancesThresholdTab()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs(
                  "SuspendedInstancesThreshold.WarningThreshold", 
                  FieldType.Int, 
                  "Warning count",
                  "If the number of suspended instances is higher than the specified value, a Warning alert will be raised",
                  new AttributeRequierd { required = true },
                  new MessageRequierd { required = "Warning count is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "SuspendedInstancesThreshold.ErrorThreshold", 
                FieldType.Int, 
                "Error count", 
                "If the number of suspended instances is higher than the specified value, an Error alert will be raised",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error count is required" }));

            // The span is entered as text in the days.hours:minutes:seconds form from the help
            // text. For example, 7.12:30:59 reads as 7 days, 12 hours, 30 minutes and 59 seconds.
            // No parsing or validation of that format happens here.
            schemas.Add(new SchemaInputAttrMsgs(
                "SuspendedInstancesThreshold.WarningTimeSpan",
                FieldType.String,
                "Warning time span",
                "The longest allowed time for instances to be suspended, before a Warning alert will be raised. Format (days.hours:minutes:seconds e.g 7.12:30:59)",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning Time Span is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
               "SuspendedInstancesThreshold.ErrorTimeSpan",
               FieldType.String,
               "Error time span",
               "The longest allowed time for instances to be suspended, before an Error alert will be raised. (days.hours:minutes:seconds e.g 7.12:30:59)",
               new AttributeRequierd { required = true },
               new MessageRequierd { required = "Error Time Span is required" }));

            // Per-application override rows. The default item sets warning 5 and error 10 for
            // counts, and TimeSpan(8,0,0), 8 hours, for warning versus TimeSpan(1,0,0,0), 1 day,
            // for error. It starts with an empty service list and UseGlobalThresholds off.
            var specificSuspendedInstancesThreshold = new SchemaRepeat(
                "SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold",
                "Application specific suspended instances threshold",
                string.Empty,
                RepeatSpecificSuspendedInstancesThresholdSchema(),
                new SpecificSuspendedInstancesThreshold()
                {
                    ApplicationName = string.Empty,
                    ErrorThreshold = 10,
                    WarningThreshold = 5,
                    WarningTimeSpan = new System.TimeSpan(8, 0, 0),
                    ErrorTimeSpan = new System.TimeSpan(1, 0, 0, 0),
                    Description = string.Empty,
                    SpecificServicesThreshold = new List<SpecificSuspendedInstancesByServiceThreshold>(),
                    UseGlobalThresholds = false
                });

            schemas.Add(specificSuspendedInstancesThreshold);

            return schemas;
        }

        /// <summary>
        /// Field list for one application override, wrapped in a single accordion so each repeated
        /// row is one titled section. The returned list holds only that accordion.
        /// </summary>
        private static List<ISchema> RepeatSpecificSuspendedInstancesThresholdSchema()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs(
                "ApplicationName",
                FieldType.String,
                "Application Name",
                "The name of the specific application",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Application Name is required" }));

            // Built with an empty name and an explicit ngShow expression, so the
            // UseGlobalThresholds box is shown only while the root SuspendedInstancesByService
            // setting is on.
            var showSuspendedInstancesByServiceOnCheckbox = new AttributeShowOnCheckbox(string.Empty) { ngShow = "$AutoField.this.SuspendedInstancesByService" };
            // Shows and requires a field when service listing is off or the row's
            // UseGlobalThresholds is false. Example: SuspendedInstancesByService true and
            // UseGlobalThresholds true gives false || false, which hides the four threshold fields
            // and drops their requirement; any other combination shows and requires them. One
            // instance is shared by all four fields, so changing it changes all four.
            var attrOnCheckboxAndRequierd = new AttrShowRequierdOnCheckbox(string.Empty) { ngShow = "!$AutoField.this.SuspendedInstancesByService || !$data.UseGlobalThresholds", ngRequired = "!$AutoField.this.SuspendedInstancesByService || !$data.UseGlobalThresholds" };

            // Declared as a Bool input carrying the show-only attribute, with an empty
            // MessageRequierd, so no required rule or message is set for it.
            schemas.Add(new SchemaInputAttrMsgs(
                "UseGlobalThresholds",
                FieldType.Bool,
                "Use global thresholds",
                "If checked the services in the application will use the global thresholds",
                showSuspendedInstancesByServiceOnCheckbox,
                new MessageRequierd()));

            schemas.Add(new SchemaInputAttrMsgs(
                "WarningThreshold",
                FieldType.Int,
                "Warning count",
                "If the number of suspended instances is higher than the specified value, a Warning alert will be raised",
                attrOnCheckboxAndRequierd,
                new MessageRequierd { required = "Warning count is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "ErrorThreshold",
                FieldType.Int,
                "Error count",
                "If the number of suspended instances is higher than the specified value, an Error alert will be raised",
                attrOnCheckboxAndRequierd,
                new MessageRequierd { required = "Error count is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "WarningTimeSpan",
                FieldType.String,
                "Warning time span",
                "The longest allowed time for instances to be suspended, before a Warning alert will be raised. Format (days.hours:minutes:seconds e.g 7.12:30:59)",
                attrOnCheckboxAndRequierd,
                new MessageRequierd { required = "Warning Time Span is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
               "ErrorTimeSpan",
               FieldType.String,
               "Error time span",
               "The longest allowed time for instances to be suspended, before an Error alert will be raised. (days.hours:minutes:seconds e.g 7.12:30:59)",
               attrOnCheckboxAndRequierd,
               new MessageRequierd { required = "Error Time Span is required" }));

            // A plain SchemaInput with no attribute or message, so Description is optional.
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for resource"));

            // Nested repeat of per-service overrides inside each application row. The default item
            // is a Receive port with the same 5/10 counts and 8 hour/1 day spans as the
            // application default.
            var specificSuspendedInstancesByServiceThreshold = new SchemaRepeat(
                "SpecificServicesThreshold",
                "Service specific suspended instances threshold",
                string.Empty,
                RepeatSpecificSuspendedInstancesByServiceThresholdSchema(),
                new SpecificSuspendedInstancesByServiceThreshold()
                {
                    PortName = string.Empty,
                    PortType = SuspendedInstansesPortType.Receive,
                    ErrorThreshold = 10,
                    WarningThreshold = 5,
                    WarningTimeSpan = new System.TimeSpan(8, 0, 0), 
                    ErrorTimeSpan = new System.TimeSpan(1, 0, 0, 0)
                });

            schemas.Add(specificSuspendedInstancesByServiceThreshold);

            var specificSuspendedInstancesThresholdContainers = new SchemaContainers(ContainerType.Accordian);
            // The title interpolates the row's ApplicationName by indexing the outer repeat with
            // $index. The path repeats the repeat name from GetSuspendedInstancesThresholdTab and
            // the ApplicationName field name, so renaming either needs the same change here.
            specificSuspendedInstancesThresholdContainers.AddSchemaInContainer("accordionsSpecificSuspendedInstancesThreshold", "Suspended instances threshold: {{$AutoField.this.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold[$index].ApplicationName}}", schemas);

            var retSchema = new List<ISchema>();
            retSchema.Add(specificSuspendedInstancesThresholdContainers);

            return retSchema;
        }

        /// <summary>
        /// Field list for one service override inside an application override, again wrapped in one
        /// accordion.
        /// </summary>
        private static List<ISchema> RepeatSpecificSuspendedInstancesByServiceThresholdSchema()
        {
            var schemas = new List<ISchema>();
            
            // Port type and name are shown and required only while SuspendedInstancesByService is
            // on. The threshold fields below use plain AttributeRequierd and stay required
            // regardless.
            var attrOnCheckboxAndRequierd = new AttrShowRequierdOnCheckbox(string.Empty){ngShow = "$AutoField.this.SuspendedInstancesByService", ngRequired = "$AutoField.this.SuspendedInstancesByService"};

            // Options come from $AutoField.values.PortType. Multiplying the key by 1 turns it into
            // a number, so the chosen value is numeric, like the PortType enum in the default
            // item. The attribute is set through the attr property rather than a constructor
            // argument.
            schemas.Add(new SchemaSelect("PortType", "Port type", "Type of the specific port", "(key*1) as value for (key,value) in $AutoField.values.PortType") { attr = attrOnCheckboxAndRequierd });
            schemas.Add(new SchemaInputAttrMsgs(
                "PortName",
                FieldType.String,
                "Port Name",
                "The name of the specific port",
                 attrOnCheckboxAndRequierd,
                new MessageRequierd { required = "Port Name is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "WarningThreshold",
                FieldType.Int,
                "Warning count",
                "If the number of suspended instances is higher than the specified value, a Warning alert will be raised",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning count is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "ErrorThreshold",
                FieldType.Int,
                "Error count",
                "If the number of suspended instances is higher than the specified value, an Error alert will be raised",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error count is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "WarningTimeSpan",
                FieldType.String,
                "Warning time span",
                "The longest allowed time for instances to be suspended, before a Warning alert will be raised. Format (days.hours:minutes:seconds e.g 7.12:30:59)",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning Time Span is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
               "ErrorTimeSpan",
               FieldType.String,
               "Error time span",
               "The longest allowed time for instances to be suspended, before an Error alert will be raised. (days.hours:minutes:seconds e.g 7.12:30:59)",
               new AttributeRequierd { required = true },
               new MessageRequierd { required = "Error Time Span is required" }));
            
            var specificSuspendedInstancesThresholdContainers = new SchemaContainers(ContainerType.Accordian);
            // Two-level title: $parent.$index picks the enclosing application row, $index picks
            // the service row, and then PortName is read. Example: the third service of the second
            // application resolves to
            // SpecificSuspendedInstancesThreshold[1].SpecificServicesThreshold[2].PortName.
            specificSuspendedInstancesThresholdContainers.AddSchemaInContainer("accordionsSpecificServicesThreshold", "Suspended instances threshold: {{$AutoField.this.SuspendedInstancesThreshold.SpecificSuspendedInstancesThreshold[$parent.$index].SpecificServicesThreshold[$index].PortName}}", schemas);

            var retSchema = new List<ISchema>();
            retSchema.Add(specificSuspendedInstancesThresholdContainers);

            return retSchema;
        }

        /// <summary>
        /// Active-instance thresholds: two required global counts plus a repeat of per-application
        /// overrides. Unlike the suspended tab, there are no time spans or nested service rows.
        /// </summary>
        private static List<ISchema> GetActiveInstancesThresholdTab()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs(
                  "ActiveInstancesThreshold.WarningThreshold",
                  FieldType.Int,
                  "Active instances - Warning Threshold",
                  "The number of active instances required to trigger Warning alert",
                  new AttributeRequierd { required = true },
                  new MessageRequierd { required = "Warning threshold is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "ActiveInstancesThreshold.ErrorThreshold",
                FieldType.Int,
                "Active instances - Error Threshold",
                "The number of active instances required to trigger Error alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error threshold is required" }));

            // The default override row starts both thresholds at 0, with an empty name and
            // description.
            var specificActiveInstancesThreshold = new SchemaRepeat(
                "ActiveInstancesThreshold.SpecificActiveInstancesThreshold",
                "Specific Active instances threshold",
                string.Empty,
                RepeatSpecificActiveInstancesThresholdSchema(),
                new SpecificActiveInstancesThreshold()
                {
                    ApplicationName = string.Empty,
                    ErrorThreshold = 0,
                    WarningThreshold = 0,
                    Description = string.Empty,
                });

            schemas.Add(specificActiveInstancesThreshold);

            return schemas;
        }

        /// <summary>
        /// One per-application active-instance row: a required name and counts plus an optional
        /// Description. They sit inside one accordion whose title reads ApplicationName through the
        /// outer repeat's $index.
        /// </summary>
        private static List<ISchema> RepeatSpecificActiveInstancesThresholdSchema()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs(
                "ApplicationName",
                FieldType.String,
                "Application Name",
                "The name of the specific application",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Application Name is required" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "WarningThreshold",
                FieldType.Int,
                "Active instances - Warning Threshold",
                "The number of active instances required to trigger Warning alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Warning Threshold" }));

            schemas.Add(new SchemaInputAttrMsgs(
                "ErrorThreshold",
                FieldType.Int,
                "Active instances - Error Threshold",
                "The number of active instances required to trigger Error alert",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Error Threshold" }));

            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for resource"));

            var specificActiveInstancesThresholdContainers = new SchemaContainers(ContainerType.Accordian);
            specificActiveInstancesThresholdContainers.AddSchemaInContainer("accordionsSpecificActiveInstancesThreshold", "Active Instances Threshold: {{$AutoField.this.ActiveInstancesThreshold.SpecificActiveInstancesThreshold[$index].ApplicationName}}", schemas);

            var retSchema = new List<ISchema>();
            retSchema.Add(specificActiveInstancesThresholdContainers);

            return retSchema;
        }
    }
}
//////END SCHEMA/////
