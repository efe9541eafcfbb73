/*
 * Builds the JSON schema that drives a generated configuration form for Windows Server monitoring,
 * and returns it as one string. GetSchema is the only public method and the only entry point: it
 * asks the private builders for lists of field schemas, nests them in tab, accordion and repeat
 * containers, and serializes the whole tree with Newtonsoft.Json. Each repeat pairs the schema for
 * one item with a fully populated model object built by one of the *Model methods. Field keys are
 * dotted property paths, relative to the current repeat item. Labels and descriptions carry
 * AngularJS expressions that the rendering client evaluates against the edited data.
 */
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using FreeEvaluationType = CYNOVIK.MonitorAgent.WindowsServer.Models.Settings.FreeEvaluationType;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Types;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>
    /// Holds no state: every call to GetSchema builds a new object tree, so callers can call it
    /// repeatedly and concurrently without affecting each other.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// The top level is a tab container with two tabs. The first holds the repeat over the
        /// WindowsServers list and the second holds the global settings, whose keys (Environment,
        /// Debug, CultureInfo) sit at the root of the edited data, not inside a server.
        /// </summary>
        public static string GetSchema()
        {
            // The schema list must be created here, because the AddSchema extension below appends
            // to container.schema directly; a null list there would throw a
            // NullReferenceException. The values object supplies the lookup tables that the select
            // expressions read as $AutoField.values, such as FreeEvaluationType and
            // CultureInfoList.
            var container = new AutoFieldsContainer
            {
                values = new MyStaticValues(),
                schema = new List<ISchema>()
            };

            var schemaContainers = new SchemaContainers(ContainerType.Tabs);
            // The last argument is a complete WindowsServerObject, so the server repeat is paired
            // with an item whose nested options are all filled in.
            var windowsServer = new SchemaRepeat("WindowsServers", "Windows Servers", "The list of Windows Servers to monitor", RepeatWindowsServersSchema(), WindowsServerModel());
            schemaContainers.AddSchemaInContainer("tabGeneral", "Windows Server", windowsServer);
            schemaContainers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            // Only one top-level schema is added, so the serialized container's schema array has
            // exactly one element, the tab container.
            container.AddSchema(schemaContainers);

            // Newtonsoft writes property names as they are declared, so lowercase members such as
            // ngShow, required, min and max keep those exact spellings as JSON keys, which the
            // client reads.
            var result = JsonConvert.SerializeObject(container);
            return result;
        }

        /// <summary>
        /// Returns the fields for the Settings tab; their keys have no prefix because they sit
        /// outside any repeat.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var result = new List<ISchema>();

            result.Add(new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment", "The name for the type of Environment (e.g Test/Prod/QA)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Environment name is required" }));
            result.Add(new SchemaCheckbox("Debug", "Debug", "When checked, the monitor agent writes detailed debug information to the local log file. This option is disabled by default"));
            // The options expression has no "*1", so the selected CultureInfo value stays the
            // string key from CultureInfoList, unlike the numeric evaluation-type selects below.
            result.Add(new SchemaSelect("CultureInfo", "Culture Information", "Culture information defines the date and time format used when displaying date and time", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));

            return result;
        }

        /// <summary>
        /// Returns the object paired with the WindowsServers repeat. Its numbers stay within the
        /// field bounds set elsewhere: CPU and network Duration 120 lies in 1..3600 and
        /// PollingInterval 30 lies in 10..3600. Free-space limits warn at 10 and error at 5 because
        /// they are minimums of free space, so the error level sits below the warning level.
        /// Scheduled-task TimeSpans serialize as "1.01:00:00" for 25 hours and "1.02:00:00" for 26
        /// hours, which matches the days.hours:minutes:seconds hint on those text fields.
        /// </summary>
        private static WindowsServerObject WindowsServerModel()
        {
            var windowsServer = new WindowsServerObject
            {
                Name = "Server name",
                Address = "localhost",
                Description = "",
                FreeDisk = new FreeLimit
                {
                    EvaluationType = FreeEvaluationType.Percent,
                    WarningLimit = 10,
                    ErrorLimit = 5
                },
                FreeDiskSpecifics = new List<SpecificFreeLimit>(),
                FreeMemory = new FreeLimit
                {
                    EvaluationType = FreeEvaluationType.Percent,
                    WarningLimit = 10,
                    ErrorLimit = 5
                },
                CpuUsageLimitOverall = new CpuUsageLimit { Enabled = true, Duration = 120, WarningLimit = 90, ErrorLimit = 95 },
                CpuUsageLimitCores = new CpuUsageLimit { Enabled = true, Duration = 120, WarningLimit = 90, ErrorLimit = 95 },
                NetworkUsageLimit = new NetworkUsageLimit { Enabled = true, EvaluationType = FreeEvaluationType.Percent, Duration = 120, WarningLimit = 90, ErrorLimit = 95 },
                WindowsServicesOptions = WindowsServicesOptions.Default(),
                WindowsScheduledTaskOptions = new WindowsScheduledTaskOptions
                {
                    Enabled = true,
                    IncludeDisabled = false,
                    IncludeMicrosoftWindows = false,
                    PollingInterval = 30,
                    ErrorTimeSpan = new TimeSpan(26, 0, 0),
                    WarningTimeSpan = new TimeSpan(25, 0, 0)
                },
                WindowsScheduledTaskFilters = new List<WindowsScheduledTaskFilter>(),
                WindowsScheduledTaskSpecifics = new List<WindowsScheduledTaskSpecific>(),
                EventLogOptions = new List<EventLogOptions>(),
                PingOptions = new List<PingOptions>()
            };
            return windowsServer;
        }

        /// <summary>
        /// Builds the schema for one server item: an accordion (a Fields container) that wraps a
        /// tab container with nine tabs. Inside this repeat, $index in the AngularJS expressions is
        /// the current server's position in WindowsServers.
        /// </summary>
        private static List<ISchema> RepeatWindowsServersSchema()
        {
            var fieldsWindowsServer = new SchemaContainers(ContainerType.Fields);
            var tabsContainer = new SchemaContainers(ContainerType.Tabs);
            // ServerSettings holds the Enabled, Name and Address keys, which sit directly on the
            // server item.
            tabsContainer.AddSchemaInContainer("tabServer", "Server", ServerSettings());
            tabsContainer.AddSchemaInContainer("tabDisk", "Disk", FreeDiskSettings());
            tabsContainer.AddSchemaInContainer("tabCPU", "CPU", CpuUsageSettings());
            // The "FreeMemory." prefix must keep its trailing dot, because FreeLimitSettings joins
            // it straight onto the field names. For example, "FreeMemory." + "WarningLimit" gives
            // "FreeMemory.WarningLimit".
            tabsContainer.AddSchemaInContainer("tabMemory", "Memory", FreeLimitSettings("FreeMemory.", "memory"));
            // The tab title is HTML. The ban icon shows only while this server's
            // NetworkUsageLimit.Enabled is false, so a disabled section is marked without opening
            // the tab. The Service and Scheduled Task titles below follow the same pattern.
            tabsContainer.AddSchemaInContainer("tabNetwork", "<i ng-show=\"!$AutoField.this.WindowsServers[$index].NetworkUsageLimit.Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i> Network", NetworkUsageSettings());
            tabsContainer.AddSchemaInContainer("tabWindowsServices", "<i ng-show=\"!$AutoField.this.WindowsServers[$index].WindowsServicesOptions.Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i> Service", WindowsServicesSettings());
            tabsContainer.AddSchemaInContainer("tabWindowsScheduledTasks", "<i ng-show=\"!$AutoField.this.WindowsServers[$index].WindowsScheduledTaskOptions.Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i> Scheduled Task", WindowsScheduledTasksSettings());
            // These titles interpolate the item count, so a server with three event log entries
            // shows "Event Log (3)".
            tabsContainer.AddSchemaInContainer("tabEventLogs", "Event Log ({{$AutoField.this.WindowsServers[$index].EventLogOptions.length}})", EventLogsSettings());
            tabsContainer.AddSchemaInContainer("tabPings", "Ping ({{$AutoField.this.WindowsServers[$index].PingOptions.length}})", PingSettings());

            // AddSchemaInContainer takes a list, so the single tab container is wrapped in a
            // one-element list before it goes into the accordion.
            var fieldsWindowsServerSchema = new List<ISchema>
            {
                tabsContainer
            };

            // The accordion header shows a disabled icon when the server's Enabled flag is false,
            // followed by the live Name and Address of this server item.
            fieldsWindowsServer.AddSchemaInContainer("accordionWindowsServer", "<i ng-show=\"!$AutoField.this.WindowsServers[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i> Windows Server: {{$AutoField.this.WindowsServers[$index].Name}} - {{$AutoField.this.WindowsServers[$index].Address}}", fieldsWindowsServerSchema);

            // The repeat expects a List<ISchema> for each item's schema, so the accordion is
            // returned as the only element.
            return new List<ISchema> { fieldsWindowsServer };
        }

        /// <summary>
        /// Network fields: an Enabled checkbox, a Duration bounded to 1..3600 seconds, and the
        /// evaluation-type and threshold fields from BitsLimitSettings under the
        /// "NetworkUsageLimit." prefix.
        /// </summary>
        private static List<ISchema> NetworkUsageSettings()
        {
            var result = new List<ISchema>();
            result.Add(new SchemaInput("NetworkUsageLimit.Enabled", FieldType.Checkbox, "Enable Network monitoring", "When checked, the network overall usage will be monitored for this Windows Server"));
            // The checkbox key passed to the attribute must equal the Enabled key on the line
            // above, because that is the key the attribute is built with.
            result.Add(new SchemaInputAttrMsgs("NetworkUsageLimit.Duration", FieldType.Number, "Network Duration", "Duration threshold in number of seconds", new AttrShowRequierdMaxMinOnCheckbox("NetworkUsageLimit.Enabled", maximum: 3600, minimum: 1), new MessageRequierd { required = "Duration is required" }));
            result.AddRange(BitsLimitSettings("NetworkUsageLimit.", "network"));
            return result;
        }

        /// <summary>
        /// Builds two parallel groups, CpuUsageLimitOverall and CpuUsageLimitCores. Each group has
        /// a checkbox plus Warning and Error thresholds bounded to 0..100 percent and a Duration
        /// bounded to 1..3600 seconds. Every numeric field names its own group's Enabled key.
        /// </summary>
        private static List<ISchema> CpuUsageSettings()
        {
            var result = new List<ISchema>();
            result.Add(new SchemaInput("CpuUsageLimitOverall.Enabled", FieldType.Checkbox, "Enabled CPU monitoring", "When checked, the CPU Overall usage will be monitored for this Windows Server"));
            // The description interpolates the same group's Duration. With the model default of
            // 120, the client shows "more than 120 seconds".
            result.Add(new SchemaInputAttrMsgs("CpuUsageLimitOverall.WarningLimit", FieldType.Number, "CPU Warning Threshold %", "When the CPU has been over this threshold for more than {{$AutoField.this.WindowsServers[$index].CpuUsageLimitOverall.Duration}} seconds (CPU Duration) a Warning will be raised", new AttrShowRequierdMaxMinOnCheckbox("CpuUsageLimitOverall.Enabled", maximum: 100, minimum: 0), new MessageRequierd { required = "CPU Warning Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs("CpuUsageLimitOverall.ErrorLimit", FieldType.Number, "CPU Error Threshold %", "When the CPU has been over this threshold for more than {{$AutoField.this.WindowsServers[$index].CpuUsageLimitOverall.Duration}} seconds (CPU Duration) an Error will be raised", new AttrShowRequierdMaxMinOnCheckbox("CpuUsageLimitOverall.Enabled", maximum: 100, minimum: 0), new MessageRequierd { required = "CPU Error Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs("CpuUsageLimitOverall.Duration", FieldType.Number, "CPU Duration", "CPU Duration threshold in number of seconds", new AttrShowRequierdMaxMinOnCheckbox("CpuUsageLimitOverall.Enabled", maximum: 3600, minimum: 1), new MessageRequierd { required = "Duration is required" }));
            result.Add(new SchemaInput("CpuUsageLimitCores.Enabled", FieldType.Checkbox, "Enabled CPU - Core monitoring", "When checked each Core in the CPU(s) will be monitored individually for this Windows Server"));
            result.Add(new SchemaInputAttrMsgs("CpuUsageLimitCores.WarningLimit", FieldType.Number, "CPU Core Warning Threshold %", "When the CPU Core usage has been over this threshold for more than {{$AutoField.this.WindowsServers[$index].CpuUsageLimitCores.Duration}} seconds (CPU Core Duration) a Warning will be raised", new AttrShowRequierdMaxMinOnCheckbox("CpuUsageLimitCores.Enabled", maximum: 100, minimum: 0), new MessageRequierd { required = "CPU Warning Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs("CpuUsageLimitCores.ErrorLimit", FieldType.Number, "CPU Core Error Threshold %", "When the CPU Core usage has been over this threshold for more than {{$AutoField.this.WindowsServers[$index].CpuUsageLimitCores.Duration}} seconds (CPU Core Duration) an Error will be raised", new AttrShowRequierdMaxMinOnCheckbox("CpuUsageLimitCores.Enabled", maximum: 100, minimum: 0), new MessageRequierd { required = "CPU Error Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs("CpuUsageLimitCores.Duration", FieldType.Number, "CPU Core Duration", "CPU Core Duration threshold in number of seconds", new AttrShowRequierdMaxMinOnCheckbox("CpuUsageLimitCores.Enabled", maximum: 3600, minimum: 1), new MessageRequierd { required = "CPU Core Duration is required" }));
            return result;
        }

        /// <summary>
        /// The disk tab holds the server-wide FreeDisk limits, followed by a repeat of per-disk
        /// limits stored in FreeDiskSpecifics.
        /// </summary>
        private static List<ISchema> FreeDiskSettings()
        {
            var fieldsFreeLimit = FreeLimitSettings("FreeDisk.", "disk space");
            var result = new List<ISchema>();

            result.AddRange(fieldsFreeLimit);

            // The empty third argument gives the repeat a blank description. New items are paired
            // with FreeDiskSpecificModel, which targets "C:\\" at 10 percent warning and 5 percent
            // error.
            var repeatFreeDiskSpecifics = new SchemaRepeat("FreeDiskSpecifics", "Specific disks", "", RepeatFreeDiskSpecificsSchema(), FreeDiskSpecificModel());
            result.Add(repeatFreeDiskSpecifics);

            return result;

        }

        private static SpecificFreeLimit FreeDiskSpecificModel()
        {
            var specificFreeDiskLimit = new SpecificFreeLimit
            {
                Name = "C:\\",
                EvaluationType = FreeEvaluationType.Percent,
                WarningLimit = 10,
                ErrorLimit = 5
            };
            return specificFreeDiskLimit;
        }

        /// <summary>
        /// Builds the schema for one per-disk item. Inside this nested repeat, $index is the disk's
        /// position and $parent.$index is the owning server's position.
        /// </summary>
        private static List<ISchema> RepeatFreeDiskSpecificsSchema()
        {
            var fieldsFreeSpecificsSchema = new SchemaContainers(ContainerType.Fields);
            var filterContainer = new List<ISchema>();
            filterContainer.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the disk for this specific e.g. C:\\", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));
            // The prefix is empty because keys inside a repeat item are relative to that item.
            // This gives plain "EvaluationType", "WarningLimit" and "ErrorLimit" on the
            // SpecificFreeLimit, not "FreeDisk.WarningLimit".
            filterContainer.AddRange(FreeLimitSettings("", "disk space"));
            // The header reads the disk name through the parent server index. For example, the
            // second disk of the first server resolves to
            // WindowsServers[0].FreeDiskSpecifics[1].Name.
            fieldsFreeSpecificsSchema.AddSchemaInContainer("accordionFreeDiskSpecifics", "Specific disk: {{$AutoField.this.WindowsServers[$parent.$index].FreeDiskSpecifics[$index].Name}}", filterContainer);
            var filterSchema = new List<ISchema>();
            filterSchema.Add(fieldsFreeSpecificsSchema);
            return filterSchema;
        }

        /// <summary>
        /// Returns a select plus two pairs of Warning/Error fields that bind to the same two keys.
        /// One pair is labeled in megabytes and the other in percent. Each field is shown only when
        /// the select equals that unit's enum integer, so at most one pair is visible at a time
        /// while both edit the same stored values. The name argument is a key prefix ending in a
        /// dot, or empty, and text is only wording for the descriptions.
        /// </summary>
        private static List<ISchema> FreeLimitSettings(string name, string text)
        {
            var result = new List<ISchema>();
            // "key*1" turns the key of the values object, which is a string in JavaScript, into a
            // number. The stored EvaluationType is therefore the enum's integer, which is what the
            // ng-show comparisons below test against.
            result.Add(new SchemaSelect($"{name}EvaluationType", "Evaluation Type", $"Evaluation Type used for free {text}", "(key*1) as value for (key,value) in $AutoField.values.FreeEvaluationType"));
            // The enum is cast to int and then turned into a string, so the visibility test
            // becomes, for example, "$data.FreeDisk.EvaluationType == N", where N is
            // FreeEvaluationType.Megabyte's integer value.
            result.Add(new SchemaInputAttrMsgs($"{name}WarningLimit", FieldType.Number, "Warning Limit (MB)", $"The minimum amount of free {text} in Megabyte before an Warning alert is triggered", new AttributeShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Megabyte).ToString()), new MessageRequierd { required = "Warning Limit is required" }));
            result.Add(new SchemaInputAttrMsgs($"{name}ErrorLimit", FieldType.Number, "Error Limit (MB)", $"The minimum amount of free {text} in Megabyte before an Error alert is triggered", new AttributeShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Megabyte).ToString()), new MessageRequierd { required = "Error Limit is required" }));
            // This duplicates the two keys above for the percent unit; only the label, the
            // description and the shown-when value differ.
            result.Add(new SchemaInputAttrMsgs($"{name}WarningLimit", FieldType.Number, "Warning Limit %", $"The minimum amount of free {text} in percent before an Warning alert is triggered", new AttributeShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Percent).ToString()), new MessageRequierd { required = "Warning Limit is required" }));
            result.Add(new SchemaInputAttrMsgs($"{name}ErrorLimit", FieldType.Number, "Error Limit %", $"The minimum amount of free {text} in percent before an Error alert is triggered", new AttributeShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Percent).ToString()), new MessageRequierd { required = "Error Limit is required" }));
            return result;
        }

        /// <summary>
        /// Has the same structure as FreeLimitSettings, but the thresholds are rates (Mbit/s or
        /// percent) and each field also carries min 0 and max Int32.MaxValue. The descriptions
        /// always point at NetworkUsageLimit.Duration, whatever prefix is passed; its one caller
        /// passes "NetworkUsageLimit.".
        /// </summary>
        private static List<ISchema> BitsLimitSettings(string name, string text)
        {
            var result = new List<ISchema>();
            result.Add(new SchemaSelect($"{name}EvaluationType", "Evaluation Type", $"The type of Evaluation for the free {text}", "(key*1) as value for (key,value) in $AutoField.values.FreeEvaluationType"));
            // Inside an interpolated string, "{{{{" and "}}}}" each produce a literal double
            // brace. The description therefore reaches the client as
            // "{{$AutoField.this.WindowsServers[$index].NetworkUsageLimit.Duration}}" for
            // AngularJS to fill in.
            result.Add(new SchemaInputAttrMsgs($"{name}WarningLimit", FieldType.Number, "Warning Threshold (Mbit/s)", $"When the {text} been over this Mbit/s threshold for more than {{{{$AutoField.this.WindowsServers[$index].NetworkUsageLimit.Duration}}}} seconds (Duration) a Warning will be raised", new AttributeMaxMinShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Megabyte).ToString()) { min = 0, max = Int32.MaxValue }, new MessageRequierd { required = "Warning Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs($"{name}ErrorLimit", FieldType.Number, "Error Threshold (Mbit/s)", $"When the {text} been over this Mbit/s threshold for more than {{{{$AutoField.this.WindowsServers[$index].NetworkUsageLimit.Duration}}}} seconds (Duration) an Error will be raised", new AttributeMaxMinShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Megabyte).ToString()) { min = 0, max = Int32.MaxValue }, new MessageRequierd { required = "Error Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs($"{name}WarningLimit", FieldType.Number, "Warning Threshold %", $"When the {text} been over this threshold for more than {{{{$AutoField.this.WindowsServers[$index].NetworkUsageLimit.Duration}}}} seconds (Duration) a Warning will be raised", new AttributeMaxMinShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Percent).ToString()) { min = 0, max = Int32.MaxValue }, new MessageRequierd { required = "Warning Threshold is required" }));
            result.Add(new SchemaInputAttrMsgs($"{name}ErrorLimit", FieldType.Number, "Error Threshold %", $"When the {text} been over this threshold for more than {{{{$AutoField.this.WindowsServers[$index].NetworkUsageLimit.Duration}}}} seconds (Duration) an Error will be raised", new AttributeMaxMinShowOnSelect($"{name}EvaluationType", ((int)FreeEvaluationType.Percent).ToString()) { min = 0, max = Int32.MaxValue }, new MessageRequierd { required = "Error Threshold is required" }));
            return result;
        }

        /// <summary>
        /// These keys sit directly on the server item. Name and Address are required, and their
        /// values also appear live in the server's accordion header.
        /// </summary>
        private static List<ISchema> ServerSettings()
        {
            var result = new List<ISchema>();
            result.Add(new SchemaInput("Enabled", FieldType.Checkbox, "Enable Monitoring of this server", "Enabled when checked"));
            result.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Provided Name is used as the user friendly Application name (parent for the collection of Resources). Changing the name may require reconfiguration of affected Monitor Views", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));
            result.Add(new SchemaInputAttrMsgs("Address", FieldType.Text, "Host name or IP-address", "The host name or IP-address of the Windows Server to monitor", new AttributeRequierd { required = true }, new MessageRequierd { required = "Address is required" }));
            return result;
        }

        /// <summary>
        /// Service monitoring fields live under WindowsServicesOptions. The polling interval is
        /// bounded to 10..3600 seconds and depends on that group's Enabled checkbox.
        /// </summary>
        private static List<ISchema> WindowsServicesSettings()
        {
            var result = new List<ISchema>();
            result.Add(new SchemaCheckbox("WindowsServicesOptions.Enabled", "Enable Windows Services monitoring", "When checked, Windows Services are monitored for this Windows Server"));
            result.Add(new SchemaCheckbox("WindowsServicesOptions.IncludeDisabled", "Include Disabled Services", "When checked, Windows services with startup type 'disabled' are monitored"));
            result.Add(new SchemaCheckbox("WindowsServicesOptions.IncludeManual", "Include Manual Services", "When checked, Windows services with startup type 'manual' are monitored"));
            result.Add(new SchemaInputAttrMsgs("WindowsServicesOptions.PollingInterval", FieldType.Number, "Polling Interval of Windows Services", "Polling Interval in number of seconds", new AttrShowRequierdMaxMinOnCheckbox("WindowsServicesOptions.Enabled", maximum: 3600, minimum: 10), new MessageRequierd { required = "Polling Interval is required" }));
            // The exclusion repeat binds to the nested list
            // WindowsServicesOptions.WindowsServiceFilters. New filters start with both name
            // filters empty, and both fields get the same RegEx description through
            // RepeatFilterSchema.
            result.Add(new SchemaRepeat("WindowsServicesOptions.WindowsServiceFilters", "Exclusion(s)", "", RepeatFilterSchema("Exclude Windows service(s) that match provided RegEx expression"), new WindowsServiceFilter { ServiceNameFilter = String.Empty, DisplayNameFilter = String.Empty }));
            return result;
        }

        /// <summary>
        /// The group options live under WindowsScheduledTaskOptions, while the exclusion and
        /// specific-task repeats bind to keys on the server item itself:
        /// WindowsScheduledTaskFilters and WindowsScheduledTaskSpecifics.
        /// </summary>
        private static List<ISchema> WindowsScheduledTasksSettings()
        {
            var result = new List<ISchema>();
            result.Add(new SchemaCheckbox("WindowsScheduledTaskOptions.Enabled", "Enabled Windows Scheduled Tasks monitoring", "When checked, Windows Scheduled Tasks are monitored for this Windows Server"));
            result.Add(new SchemaCheckbox("WindowsScheduledTaskOptions.IncludeDisabled", "Include Disabled Scheduled Tasks", "When checked, disabled scheduled tasks are monitored"));
            result.Add(new SchemaCheckbox("WindowsScheduledTaskOptions.IncludeMicrosoftWindows", "Include Scheduled Tasks in folder '\\Microsoft\\Windows'", "When checked, internal Windows scheduled tasks are monitored"));
            result.Add(new SchemaInputAttrMsgs("WindowsScheduledTaskOptions.PollingInterval", FieldType.Number, "Polling Interval of scheduled tasks", "Polling Interval in number of seconds", new AttrShowRequierdMaxMinOnCheckbox("WindowsScheduledTaskOptions.Enabled", maximum: 3600, minimum: 10), new MessageRequierd { required = "Polling Interval is required" }));
            // The TimeSpan fields are edited as plain text, so the value must follow the
            // days.hours:minutes:seconds form shown in the hint. For example, 2 hours appears as
            // "02:00:00" and 26 hours as "1.02:00:00".
            result.Add(new SchemaInputAttrMsgs("WindowsScheduledTaskOptions.WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed timespan since last run (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Time Span" }));
            result.Add(new SchemaInputAttrMsgs("WindowsScheduledTaskOptions.ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed timespan since last run (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Time Span" }));
            // Each new exclusion starts with an empty Filter, and its one field is marked
            // required.
            result.Add(new SchemaRepeat("WindowsScheduledTaskFilters", "Exclusion(s)", "Exclude scheduled task(s) that match provided RegEx expression (using'Folder\\Name')", RepeatWindowsScheduledTaskFiltersSchema(), new WindowsScheduledTaskFilter { Filter = String.Empty }));

            var repeatWindowsScheduledTaskSpecifics = new SchemaRepeat("WindowsScheduledTaskSpecifics", "Specific scheduled tasks", "", RepeatWindowsScheduledTaskSpecificsSchema(), WindowsScheduledTaskSpecificModel());
            result.Add(repeatWindowsScheduledTaskSpecifics);

            return result;
        }

        /// <summary>
        /// The ping tab holds only the repeat over PingOptions; its title shows the item count from
        /// RepeatWindowsServersSchema.
        /// </summary>
        private static List<ISchema> PingSettings()
        {
            var result = new List<ISchema>();

            var repeatPingList = new SchemaRepeat("PingOptions", "List of Ping configurations", "", RepeatPingListSchema(), PingModel());
            result.Add(repeatPingList);

            return result;
        }

        /// <summary>
        /// These defaults stay within the ping field bounds: Duration 60 lies in 3..3600, and
        /// WarningLimit 100 and ErrorLimit 500 lie in 0..4000. Name and Address start empty and
        /// must be filled in before the form validates.
        /// </summary>
        private static PingOptions PingModel()
        {
            var pingConfig = new PingOptions
            {
                Enabled = true,
                Duration = 60,
                WarningLimit = 100,
                ErrorLimit = 500,
                Address = "",
                Name = ""
            };
            return pingConfig;
        }

        /// <summary>
        /// Builds the schema for one ping item. $parent.$index reaches the owning server, whose
        /// Address is the host the ping is sent from, and $index picks the ping entry.
        /// </summary>
        private static List<ISchema> RepeatPingListSchema()
        {
            var fieldsPingList = new SchemaContainers(ContainerType.Fields);
            var pingConfig = new List<ISchema>();
            pingConfig.Add(new SchemaInput("Enabled", FieldType.Checkbox, "Enable Ping'", "When checked the ping command will be issued from '{{$AutoField.this.WindowsServers[$parent.$index].Address}}' against '{{$AutoField.this.WindowsServers[$parent.$index].PingOptions[$index].Address}}'"));
            pingConfig.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "The display name for this Ping configuration, also becomes the Resource name in Monitor Views", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));
            // The target address depends on this item's own Enabled checkbox; the key has no
            // prefix because it is relative to the ping item.
            pingConfig.Add(new SchemaInputAttrMsgs("Address", FieldType.Text, "Host name or IP-address", "The target Host Name or IP-address of the device to ping from '{{$AutoField.this.WindowsServers[$parent.$index].Address}}'", new AttrShowRequierdOnCheckbox("Enabled"), new MessageRequierd { required = "Host name or IP-address is required" }));
            // The warning and error thresholds share the 0..4000 bound and both cite this item's
            // Duration in their descriptions. With the default of 60, the client shows "more than
            // 60 seconds".
            pingConfig.Add(new SchemaInputAttrMsgs("WarningLimit", FieldType.Number, "Response time Warning threshold", "When the response time has been over this threshold for more than {{$AutoField.this.WindowsServers[$parent.$index].PingOptions[$index].Duration}} seconds (Sample Duration) a Warning will be raised", new AttrShowRequierdMaxMinOnCheckbox("Enabled", maximum: 4000, minimum: 0), new MessageRequierd { required = "Response time Warning threshold is required" }));
            pingConfig.Add(new SchemaInputAttrMsgs("ErrorLimit", FieldType.Number, "Response time Error threshold", "When the response time has been over this threshold for more than {{$AutoField.this.WindowsServers[$parent.$index].PingOptions[$index].Duration}} seconds (Sample Duration) an Error will be raised", new AttrShowRequierdMaxMinOnCheckbox("Enabled", maximum: 4000, minimum: 0), new MessageRequierd { required = "Response time Error threshold is required" }));
            pingConfig.Add(new SchemaInputAttrMsgs("Duration", FieldType.Number, "Sample Duration", "Sample duration in number of seconds", new AttrShowRequierdMaxMinOnCheckbox("Enabled", maximum: 3600, minimum: 3), new MessageRequierd { required = "Sample duration is required" }));
            // The header shows a disabled icon when this ping's Enabled flag is false, followed by
            // its live Name.
            fieldsPingList.AddSchemaInContainer("accordionPing", "<i ng-show=\"!$AutoField.this.WindowsServers[$parent.$index].PingOptions[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i> Ping: {{$AutoField.this.WindowsServers[$parent.$index].PingOptions[$index].Name}}", pingConfig);
            var pingListSchema = new List<ISchema>();
            pingListSchema.Add(fieldsPingList);
            return pingListSchema;
        }

        /// <summary>
        /// The event log tab holds only the repeat over EventLogOptions. New entries use
        /// EventLogsModel, which reads the "Application" log with all four levels switched on.
        /// </summary>
        private static List<ISchema> EventLogsSettings()
        {
            var result = new List<ISchema>();

            var repeatEventLogsList = new SchemaRepeat("EventLogOptions", "List of Event Log configurations", "", RepeatEventLogsListSchema(), EventLogsModel());
            result.Add(repeatEventLogsList);

            return result;
        }

        /// <summary>
        /// This list is used directly as the item schema, with no accordion wrapper, so each
        /// exclusion appears as one bare Filter field.
        /// </summary>
        private static List<ISchema> RepeatWindowsScheduledTaskFiltersSchema()
        {
            var filterContainer = new List<ISchema>();
            filterContainer.Add(new SchemaInputAttrMsgs("Filter", FieldType.Text, "Filter expression", "RegEx will match with the 'Folder\\Task Name' of the scheduled task", new AttributeRequierd { required = true }, new MessageRequierd { required = "Filter expression is required" }));
            return filterContainer;
        }

        /// <summary>
        /// New specific tasks start with a placeholder name, matching warning and error spans of 2
        /// hours each, and no expected exit codes.
        /// </summary>
        private static WindowsScheduledTaskSpecific WindowsScheduledTaskSpecificModel()
        {
            var windowsScheduledTask = new WindowsScheduledTaskSpecific
            {
                Name = "\\Folder\\Task Name",
                WarningTimeSpan = new TimeSpan(2, 0, 0),
                ErrorTimeSpan = new TimeSpan(2, 0, 0),
                ExpectedExitCodes = new List<ExitCode>()
            };
            return windowsScheduledTask;
        }

        /// <summary>
        /// The nested lists are created empty rather than left null, so the Sources and InstanceIds
        /// repeats start from an empty list.
        /// </summary>
        private static EventLogOptions EventLogsModel()
        {
            var eventLogsModel = new EventLogOptions
            {
                LevelInformation = true,
                LevelCritical = true,
                LevelError = true,
                LevelWarning = true,
                Sources = new List<SourceOptions>(),
                LogName = "Application",
                Filter = String.Empty,
                InstanceIds = new List<InstanceId>(),
                ShowFirstLogText = false
            };
            return eventLogsModel;
        }

        /// <summary>
        /// Builds the schema for one specific-task item, which contains its own nested repeat of
        /// ExpectedExitCodes.
        /// </summary>
        private static List<ISchema> RepeatWindowsScheduledTaskSpecificsSchema()
        {
            var fieldsWindowsScheduledTaskSpecific = new SchemaContainers(ContainerType.Fields);
            var windowsScheduledTask = new List<ISchema>();
            windowsScheduledTask.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the task for this specific e.g. \\Folder\\Task Name", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));
            windowsScheduledTask.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed timespan since last run (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Time Span" }));
            windowsScheduledTask.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed timespan since last run (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Time Span" }));
            // The exit code is a text field, so a new entry keeps the string "0x41306" exactly as
            // written; the hint allows either hex or decimal input.
            var repeatExitCodes = new SchemaRepeat("ExpectedExitCodes", "Expected exit codes", "", RepeatWindowsScheduledTaskSpecificsExitCodesSchema(), new ExitCode { Value = "0x41306" });
            windowsScheduledTask.Add(repeatExitCodes);

            // The header resolves the task Name through the parent server index and the item
            // index.
            fieldsWindowsScheduledTaskSpecific.AddSchemaInContainer("accordionWindowsScheduledTaskSpecifics", "Specific scheduled task: {{$AutoField.this.WindowsServers[$parent.$index].WindowsScheduledTaskSpecifics[$index].Name}}", windowsScheduledTask);
            var schematForExitCodes = new List<ISchema>();
            schematForExitCodes.Add(fieldsWindowsScheduledTaskSpecific);
            return schematForExitCodes;
        }

        /// <summary>
        /// Builds the schema for one event log item: Name and LogName are required, there are four
        /// level checkboxes, two nested repeats (providers and event IDs), an optional
        /// ClearDateTime text field, and a ShowFirstLogText checkbox.
        /// </summary>
        private static List<ISchema> RepeatEventLogsListSchema()
        {
            var fieldsEventLog = new SchemaContainers(ContainerType.Fields);
            var eventLog = new List<ISchema>();
            eventLog.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "The Display name for resource for this specific event log configuration", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));
            eventLog.Add(new SchemaInputAttrMsgs("LogName", FieldType.Text, "Log Name", "The name of the Windows log where to look for selected events", new AttributeRequierd { required = true }, new MessageRequierd { required = "Log name is required" }));
            eventLog.Add(new SchemaCheckbox("LevelInformation", "Information", "When enabled, include all Informational events"));
            eventLog.Add(new SchemaCheckbox("LevelWarning", "Warning", "When enabled, include all Warning events"));
            eventLog.Add(new SchemaCheckbox("LevelError", "Error", "When enabled, include all Error events"));
            eventLog.Add(new SchemaCheckbox("LevelCritical", "Critical", "When enabled, include all Critical events"));
            // Each provider entry is a SourceOptions with an empty Name, edited through
            // RepeatSourcesSchema.
            var includedProviders = new SchemaRepeat("Sources", "Included Provider Names", "", RepeatSourcesSchema(), new SourceOptions { Name = "" });
            eventLog.Add(includedProviders);
            // Each new event ID entry starts at 0 and is edited as a required number.
            var includedEvents = new SchemaRepeat("InstanceIds", "Included Event ID(s)", "", RepeatEventLogsInstanceIdsSchema(), new InstanceId { Value = 0 });
            eventLog.Add(includedEvents);
            // ClearDateTime has no required attribute, so it can be left empty.
            eventLog.Add(new SchemaInput("ClearDateTime", FieldType.Text, "Clear Date Time", "Clear/Ignore all warning(s) and errors(s) that occurred before this time, events with an older date time will not be evaluated/displayed"));
            eventLog.Add(new SchemaCheckbox("ShowFirstLogText", "Set Log Text from first Event Log", "When checked, set the log text for the resource from the oldest event record found"));

            // The header reads this entry's Name through $parent.$index (the server) and $index
            // (the event log entry).
            fieldsEventLog.AddSchemaInContainer("accordionEventLogs", "Event Log  : {{$AutoField.this.WindowsServers[$parent.$index].EventLogOptions[$index].Name}}", eventLog);
            var repeatEventLogsListSchema = new List<ISchema>();
            repeatEventLogsListSchema.Add(fieldsEventLog);
            return repeatEventLogsListSchema;
        }
        /// <summary>
        /// This item schema is a bare one-field list with no accordion wrapper; the local variable
        /// shares the method's name, which is legal in C#.
        /// </summary>
        private static List<ISchema> RepeatSourcesSchema()
        {
            var RepeatSourcesSchema = new List<ISchema>();
            RepeatSourcesSchema.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Event Provider Name", "Add the name of the event provider name", new AttributeRequierd { required = true }, new MessageRequierd { required = "Event Provider Name is required" }));
            return RepeatSourcesSchema;
        }

        private static List<ISchema> RepeatEventLogsInstanceIdsSchema()
        {
            var RepeatEventLogsInstanceIdsSchema = new List<ISchema>();
            RepeatEventLogsInstanceIdsSchema.Add(new SchemaInputAttrMsgs("Value", FieldType.Number, "Event ID", "Match on this corresponding Event ID/Instance ID", new AttributeRequierd { required = true }, new MessageRequierd { required = "Value is required" }));
            return RepeatEventLogsInstanceIdsSchema;
        }

        /// <summary>
        /// The value is edited as text, not as a number, so hex strings such as the default stay as
        /// typed.
        /// </summary>
        private static List<ISchema> RepeatWindowsScheduledTaskSpecificsExitCodesSchema()
        {
            var repeatWindowsScheduledTaskSpecificsExitCodes = new List<ISchema>();
            repeatWindowsScheduledTaskSpecificsExitCodes.Add(new SchemaInputAttrMsgs("Value", FieldType.Text, "Exit code", "HEX or decimal exit code for the task (default OK values are 0, -2147479295, 267009 or -2147023840)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Value is required" }));
            return repeatWindowsScheduledTaskSpecificsExitCodes;
        }

        /// <summary>
        /// Both filter fields receive the same description. It defaults to empty and is set only by
        /// its one caller, WindowsServicesSettings.
        /// </summary>
        private static List<ISchema> RepeatFilterSchema(String description = "")
        {
            var repeatFilterSchema = new List<ISchema>();
            repeatFilterSchema.Add(new SchemaInput("ServiceNameFilter", FieldType.Text, "Service Name", description));
            repeatFilterSchema.Add(new SchemaInput("DisplayNameFilter", FieldType.Text, "Display Name", description));
            return repeatFilterSchema;
        }

        /// <summary>
        /// This is a private extension method, so the container.AddSchema call in GetSchema
        /// resolves only inside this class. It requires container.schema to be non-null.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

        /// <summary>
        /// This attribute shows a field only while a select has a given value, and it always marks
        /// the field as required. The lowercase property names are serialized as-is and become the
        /// JSON keys the client reads.
        /// </summary>
        public class AttributeShowOnSelect : IAttribute
        {
            public AttributeShowOnSelect(string select, string selectValue)
            {
                // Builds an AngularJS expression against the current item's $data. For example,
                // select "FreeDisk.EvaluationType" with value "N" gives
                // "$data.FreeDisk.EvaluationType == N". The value is inserted without quotes, so
                // it compares as a number.
                ngShow = $"$data.{select} == {selectValue}";
                required = true;
            }

            public string ngShow { get; set; }

            public bool required { get; set; }
        }

        /// <summary>
        /// This attribute has the same show-when logic as AttributeShowOnSelect and adds integer
        /// bounds. The bounds default to 0 unless they are set through an object initializer, as
        /// BitsLimitSettings does with min 0 and max Int32.MaxValue.
        /// </summary>
        public class AttributeMaxMinShowOnSelect : IAttribute
        {
            public AttributeMaxMinShowOnSelect(string select, string selectValue)
            {
                ngShow = $"$data.{select} == {selectValue}";
                required = true;
            }
            public string ngShow { get; set; }

            public bool required { get; set; }

            /// <summary>
            /// Serialized as "max". An int is used, so Int32.MaxValue is the largest bound this
            /// attribute can carry.
            /// </summary>
            public int max { get; set; }

            public int min { get; set; }
        }
    }
}
