/*
 * Builds a JSON description of a configuration form with tabs for non-event views, ack/nack views
 * and general settings, and returns it as a string. GetSchema is the only public entry point. It
 * fills an AutoFieldsContainer with one tab container whose three tabs come from GetNonEventViews,
 * GetAckNackViews and GetSettings. Each repeatable section is a SchemaRepeat that pairs a field
 * list, built by a Repeat*Schema method, with a prototype item whose nested objects match the
 * dotted field keys. Template strings in headers and select options use AngularJS-style
 * expressions, where $index is the current repeat row and $parent.$index is the enclosing row.
 */
using System;
using System.Collections.Generic;
using VALRITO.Models.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Containers.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using Newtonsoft.Json;
using AttributeRequierd = VALRITO.Models.Generic.AutoFields.Attributes.AttributeRequierd;
using AttributeRequierdMaxMin = VALRITO.Models.Generic.AutoFields.Attributes.AttributeRequierdMaxMin;
using AttributeShowOnCheckbox = VALRITO.Models.Generic.AutoFields.Attributes.AttributeShowOnCheckbox;
using MessageRequierd = VALRITO.Models.Generic.AutoFields.Messages.MessageRequierd;
using SchemaAcordion = VALRITO.Models.Generic.AutoFields.Schemas.SchemaAcordion;
using SchemaCheckbox = VALRITO.Models.Generic.AutoFields.Schemas.SchemaCheckbox;
using SchemaContainers = VALRITO.Models.Generic.AutoFields.Schemas.SchemaContainers;
using SchemaInput = VALRITO.Models.Generic.AutoFields.Schemas.SchemaInput;
using SchemaInputAttrMsgs = VALRITO.Models.Generic.AutoFields.Schemas.SchemaInputAttrMsgs;
using SchemaRepeat = VALRITO.Models.Generic.AutoFields.Schemas.SchemaRepeat;
using SchemaSelect = VALRITO.Models.Generic.AutoFields.Schemas.SchemaSelect;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
    /// <summary>
    /// Stateless: every call builds a fresh object graph, so no schema objects are shared between
    /// calls.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Assembles the whole form and serializes it with Newtonsoft.Json's default settings, so
        /// public members of the container, values and schema objects end up in the returned JSON.
        /// </summary>
        public static string GetSchema()
        {
            var autoFieldsContainer = new AutoFieldsContainer();
            // The select option expressions below read $AutoField.values.PartialIntervalType and
            // $AutoField.values.DayOfWeek, so this object is where those option maps are looked
            // up.
            autoFieldsContainer.values = new NonEventsStaticValues();

            autoFieldsContainer.schema = new List<ISchema>();

            // One tabbed container holds the three top-level sections; each AddSchemaInContainer
            // call appends one tab in call order.
            var txtSchema = new SchemaContainers(ContainerType.Tabs);
			
            txtSchema.AddSchemaInContainer("tabNonEventViews", "Non Events", GetNonEventViews());
            
            txtSchema.AddSchemaInContainer("tabAckNackViews", "Ack Nack", GetAckNackViews());
            
            txtSchema.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            
            // Extension method defined at the end of this class; it puts the tab container into
            // the container's schema list.
            autoFieldsContainer.AddSchema(txtSchema);

            // Serialization runs last, so anything added to the container after this point would
            // not appear in the output.
            return JsonConvert.SerializeObject(autoFieldsContainer);
        }

        /// <summary>
        /// Returns the repeat for the list bound to the NonEventViews key. Each row is one
        /// non-event configuration, and its fields come from RepeatNonEventViewsSchema.
        /// </summary>
        private static ISchema GetNonEventViews()
        {
            // Prototype item for the repeat. Every nested object and list is created here so that
            // dotted keys such as Impersonation.Enabled or TimeConfiguration.Warning.Min resolve
            // on a new row. Min and Max start at -1 and the strings start empty.
            var repeatNonEventViewItem = new NonEventView()
            {
                Name = string.Empty,
                Description = string.Empty,
                Impersonation = new Impersonation()
                {
                    Enabled = false,
                    DomainUser = string.Empty,
                    Password = string.Empty,
                },
                URI = string.Empty,
                TimeConfiguration = new NonEventTimeConfiguration()
                {
                    TimeSpan = string.Empty,
                    Warning = new MinMax()
                    {
                        Min = -1,
                        Max = -1,
                        LogText = string.Empty
                    },
                    Error = new MinMax()
                    {
                        Min = -1,
                        Max = -1,
                        LogText = string.Empty
                    },
                    IgnoreDates = new List<IgnoreDate>(),
                    Intervals = new List<PartialInterval>(),
                },
                MonthlyIntervals = new List<MonthlyInterval>(),
            };

            // The second and third arguments are the section title and its help text. The fourth
            // is the per-row field layout, and the fifth is the prototype built above.
            var repeatNonEventViews = new SchemaRepeat("NonEventViews", "Non Event configuration", "The non event settings for monitoring non-events based on log views", RepeatNonEventViewsSchema(), repeatNonEventViewItem);

            return repeatNonEventViews;
        }

        /// <summary>
        /// Lays out one non-event row as an accordion panel that contains five tabs: Configuration,
        /// Full Interval, Partial Intervals, Monthly Intervals and Ignore dates. Field keys are
        /// relative to the row object, so "Name" binds to NonEventView.Name.
        /// </summary>
        private static List<ISchema> RepeatNonEventViewsSchema()
        {
            var tabViewSchemas = new SchemaContainers(ContainerType.Tabs);
            var tabViewSchema = new List<ISchema>();

            // SchemaInputAttrMsgs pairs an attribute object with a message object; here the field
            // is required and the message is the text shown for that rule.
            tabViewSchema.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "The user friendly display name for this non event configuration", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));

            tabViewSchema.Add(new SchemaInputAttrMsgs("Description", FieldType.String, "Description", "Description for this specific configuration", new AttributeRequierd { required = false }, new MessageRequierd { required = "" }));

            tabViewSchema.Add(new SchemaInputAttrMsgs("URI", FieldType.String, "Log View API URI", "A valid search result web api URI, containing the search being used by this non event configuration. Simply copy paste the URI here, do not modify", new AttributeRequierd { required = true }, new MessageRequierd { required = "URI is required" }));

            // Checkbox that the two following credential fields are tied to through
            // AttrShowRequierdOnCheckbox with the same key.
            tabViewSchema.Add(new SchemaInput("Impersonation.Enabled", FieldType.Checkbox, "Use Impersonation", "Use another user account for accessing the Log View. "));

            // Keyed on "Impersonation.Enabled", so this field and the password below are shown and
            // required together with that checkbox. The doubled backslash in the C# literal yields
            // a single backslash in the hint text.
            tabViewSchema.Add(new SchemaInputAttrMsgs("Impersonation.DomainUser", FieldType.String, "Domain User", "Format DOMAIN\\User", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Domain User is required" }));

            tabViewSchema.Add(new SchemaInputAttrMsgs("Impersonation.Password", FieldType.Password, "Password", "The password for the account", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Password is required" }));

            // Full interval tab
            var tabFullIntervalSchema = new List<ISchema>();

            // Hint format example: "7.12:30:59" reads as 7 days, 12 hours, 30 minutes and 59
            // seconds.
            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.TimeSpan", FieldType.String, "Time span - Full interval", "Determines how far back in time to perform the evaluation. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Time span is required" }));
            
            tabFullIntervalSchema.Add(new SchemaInput("FullIntervallEvaluationEnabled", FieldType.Checkbox, "Full interval evaluation", "Determines if the a full interval evaluation will be done or not"));

            // The threshold fields in this tab are keyed on the FullIntervallEvaluationEnabled
            // checkbox, so their required and visible state follows that checkbox.
            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Warning.Min", FieldType.Int, "Warning - Min", "The minimum number of expected events. If the number of events is lower than the specified value, an Warning alert will be raised", new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"), new MessageRequierd { required = "Warning min number of events is required" }));

            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Warning.Max", FieldType.Int, "Warning - Max", "The maximum number of expected events. If the number of events is higher than the specified value, an Warning alert will be raised", new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"), new MessageRequierd { required = "Warning max number of events" }));

            // The log text fields use the show-only attribute, unlike Min and Max, which use the
            // show-and-required attribute, so they stay optional while visible.
            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Warning.LogText", FieldType.String, "Warning - Log Text", "The log text to display when raising the warning instead of the default log text", new AttributeShowOnCheckbox("FullIntervallEvaluationEnabled"), new MessageRequierd { required = "Warning log text is required" }));

            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Error.Min", FieldType.Int, "Error - Min", "The minimum number of expected events. If the number of events is lower than the specified value, an Error alert will be raised", new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"), new MessageRequierd { required = "Warning min number of events is required" }));

            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Error.Max", FieldType.Int, "Error - Max", "The maximum number of expected events. If the number of events is higher than the specified value, an Error alert will be raised", new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"), new MessageRequierd { required = "Warning max number of events" }));

            tabFullIntervalSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Error.LogText", FieldType.String, "Error - Log Text", "The log text to display when raising the error instead of the default log text", new AttributeShowOnCheckbox("FullIntervallEvaluationEnabled"), new MessageRequierd { required = "Warning log text is required" }));

            // Intervals tab
            var repeatPartialIntervals = new SchemaRepeat("TimeConfiguration.Intervals",
                "Partial Intervals",
                "Partial Intervals",
                RepeatPartialIntervalsSchema(),
                new PartialInterval()
                {
                    Warning = new MinMax()
                    {
                        Min = -1,
                        Max = -1,
                        LogText = string.Empty
                    },
                    Error = new MinMax()
                    {
                        Min = -1,
                        Max = -1,
                        LogText = string.Empty
                    },
                    Start = new DayTime() { DayOfWeek = DayOfWeek.Monday, Time = "00:00:00" },
                    End = new DayTime() { DayOfWeek = DayOfWeek.Monday, Time = "23:59:59" },
                    DaysOfWeek = new DaysOfWeek()
                }
            );

            // Monthly Intervals tab
            var repeatMonthlyIntervals = new SchemaRepeat("MonthlyIntervals",
                "Monthly Intervals",
                "Monthly Intervals",
                RepeatMonthlyIntervalsSchema(),
                new MonthlyInterval()
                {
                    Warning = new MinMax()
                    {
                        Min = -1,
                        Max = -1,
                        LogText = string.Empty
                    },
                    Error = new MinMax()
                    {
                        Min = -1,
                        Max = -1,
                        LogText = string.Empty
                    },
                    StartDay = 10,
                    EndDay = 25,
                }
            );

            // Ignore dates tab
            var repeatIgnoreDate = new SchemaRepeat("TimeConfiguration.IgnoreDates",
                "Ignore dates",
                "Dates being excluded in the validation of the number of messages",
                RepeatIgnoreDatesSchema(),
                new IgnoreDate()
                {
                    Date = "YYYY-12-24"
                }
            );
            
            // Tab order follows these five calls. The first two pass field lists and the last
            // three pass a single repeat each.
            tabViewSchemas.AddSchemaInContainer("tabView", "Configuration", tabViewSchema);
            tabViewSchemas.AddSchemaInContainer("tabFullInterval", "Full Interval", tabFullIntervalSchema);
            tabViewSchemas.AddSchemaInContainer("tabPartialIntervals", "Partial Intervals", repeatPartialIntervals);
            tabViewSchemas.AddSchemaInContainer("tabMonthlyIntervals", "Monthly Intervals", repeatMonthlyIntervals);
            tabViewSchemas.AddSchemaInContainer("tabIgnoreDates", "Ignore dates", repeatIgnoreDate);

            // Wraps the tab set in an accordion panel so each NonEventViews row shows as one
            // collapsible entry.
            var repeatAccordionSchemas = new SchemaContainers(ContainerType.Acordion);
            // $index here is this row's position in NonEventViews, so the header shows that row's
            // Name, for example "Non Event: Orders" for a row named Orders.
            repeatAccordionSchemas.AddSchemaInContainer("accordionNonEventsView", 
                "Non Event: {{$AutoField.this.NonEventViews[$index].Name}}", 
                tabViewSchemas);

            var repeatAccordionSchema = new List<ISchema>();

            repeatAccordionSchema.Add(repeatAccordionSchemas);

            return repeatAccordionSchema;
        }

        /// <summary>
        /// Layout for one row of TimeConfiguration.Intervals, which is nested inside a
        /// NonEventViews row. In the expressions below, $parent.$index is the outer non-event row
        /// and $index is the interval row.
        /// </summary>
        private static List<ISchema> RepeatPartialIntervalsSchema()
        {
            var repeatSchema = new List<ISchema>();

            var repeatItemSchemas = new SchemaContainers(ContainerType.Acordion);

            repeatSchema.Add(new SchemaInput("DisplayName", FieldType.String, "Display Name", "Display Name for the interval, if not set the name will be set like: [NonEvent Name], Interval: 'Monday 08:00:00 - Monday 16:59:59'"));
            
            // The ng-options-style expression multiplies each key by 1, which turns the string key
            // of the PartialIntervalType map into a number before it is stored as Type.
            repeatSchema.Add(new SchemaSelect("Type", "Partial interval type", "Choose the type of evaluation for this partial interval", "(key*1) as value for (key,value) in $AutoField.values.PartialIntervalType"));

            // Shown according to the Type select through AttributeIfOnSelect with the values "1"
            // and "2". Same time span format as the full interval field, for example "0.08:00:00"
            // for eight hours.
            repeatSchema.Add(new SchemaInputAttrMsgs("FloatingTimeSpan", FieldType.String, "Time span - Floating interval", "Determines how far back in time to perform the evaluation. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeIfOnSelect("Type", "1", "2"), new MessageRequierd { required = "Security Name is required" }));

            // Inner accordion that groups the seven day checkboxes under one header line.
            var acordionDaysOfWeekSchemas = new SchemaContainers(ContainerType.Acordion);
            
            var acordionDaysOfWeekSchema = new List<ISchema>();

            // Each day checkbox carries AttributeShowOnSelect("Type", "2") and no message object,
            // so none of them has a required rule.
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Monday", FieldType.Checkbox, "Monday", "If to perform the evaluation for Monday", new AttributeShowOnSelect("Type", "2"), null));
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Tuesday", FieldType.Checkbox, "Tuesday", "If to perform the evaluation for Tuesday", new AttributeShowOnSelect("Type", "2"), null));
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Wednesday", FieldType.Checkbox, "Wednesday", "If to perform the evaluation for Wednesday", new AttributeShowOnSelect("Type", "2"), null));
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Thursday", FieldType.Checkbox, "Thursday", "If to perform the evaluation for Thursday", new AttributeShowOnSelect("Type", "2"), null));
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Friday", FieldType.Checkbox, "Friday", "If to perform the evaluation for Friday", new AttributeShowOnSelect("Type", "2"), null));
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Saturday", FieldType.Checkbox, "Saturday", "If to perform the evaluation for Saturday", new AttributeShowOnSelect("Type", "2"), null));
            acordionDaysOfWeekSchema.Add(new SchemaInputAttrMsgs("DaysOfWeek.Sunday", FieldType.Checkbox, "Sunday", "If to perform the evaluation for Sunday", new AttributeShowOnSelect("Type", "2"), null));

            // The header builds a comma list from the day flags of this interval. Each true flag
            // adds "Day, ", except Sunday, which adds "Sunday" with no comma. Example: Monday and
            // Friday checked gives "Days: Monday, Friday, ", and all seven checked gives "Days:
            // Monday, Tuesday, …, Saturday, Sunday". The accordion itself is also tied to Type
            // "2".
            var acordionDaysOfWeek = new SchemaAcordionAttrIfOnSelect("accordionDaysOfWeek", "Days: {{($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Monday?'Monday, ':'') + ($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Tuesday?'Tuesday, ':'') + ($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Wednesday?'Wednesday, ':'') + ($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Thursday?'Thursday, ':'') + ($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Friday?'Friday, ':'') + ($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Saturday?'Saturday, ':'') + ($AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DaysOfWeek.Sunday?'Sunday':'')}}", "Type", "2");
            // The day fields go straight into the accordion's own schema list rather than through
            // AddSchemaInContainer.
            acordionDaysOfWeek.schema.AddRange(acordionDaysOfWeekSchema);

            // The accordion is added directly to the containers list, and the container holding it
            // becomes one entry of the interval row.
            acordionDaysOfWeekSchemas.containers.Add(acordionDaysOfWeek);
				
            repeatSchema.Add(acordionDaysOfWeekSchemas);

            // Same numeric key conversion as the Type select, over the DayOfWeek map. The object
            // initializer sets attr so that the start day is tied to Type values "0" and "1".
            repeatSchema.Add(new SchemaSelect("Start.DayOfWeek", "Start day", "Choose start day for interval", "(key*1) as value for (key,value) in $AutoField.values.DayOfWeek")
            {
                attr = new AttributeIfOnSelect("Type", "0", "1")
            });

            repeatSchema.Add(new SchemaInputAttrMsgs("Start.Time", FieldType.String, "Start time", "Time of day", new AttributeRequierd { required = false }, new MessageRequierd { required = "Warning log text is required" }));

            repeatSchema.Add(new SchemaSelect("End.DayOfWeek", "End day", "Choose end day for interval", "(key*1) as value for (key,value) in $AutoField.values.DayOfWeek")
            {
                attr = new AttributeIfOnSelect("Type", "0", "1")
            });

            repeatSchema.Add(new SchemaInputAttrMsgs("End.Time", FieldType.String, "End time", "Time of day", new AttributeRequierd { required = false }, new MessageRequierd { required = "Warning log text is required" }));

            // Partial interval thresholds are always required, unlike the full interval ones,
            // which depend on a checkbox.
            repeatSchema.Add(new SchemaInputAttrMsgs("Warning.Min", FieldType.Int, "Warning - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Warning alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning min number of events is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Warning.Max", FieldType.Int, "Warning - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Warning alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning max number of events" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Warning.LogText", FieldType.String, "Warning - Log Text", "The log text to display when raising the warning instead of the default log text", new AttributeRequierd { required = false }, new MessageRequierd() { required = "Warning log text is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Error.Min", FieldType.Int, "Error - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Error alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning min number of events is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Error.Max", FieldType.Int, "Error - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Error alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning max number of events" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Error.LogText", FieldType.String, "Error - Log Text", "The log text to display when raising the error instead of the default log text", new AttributeRequierd { required = false }, new MessageRequierd() { required = "Warning log text is required" }));

            // Header: uses DisplayName when it is non-null and non-empty, otherwise '#' plus the
            // one-based row number. Example: the third interval with no name gets "Partial
            // Interval: #3".
            repeatItemSchemas.AddSchemaInContainer(
                "accordionInterval",
                "Partial Interval: {{$AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DisplayName!=null&&$AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DisplayName.length>0?$AutoField.this.NonEventViews[$parent.$index].TimeConfiguration.Intervals[$index].DisplayName:('#' + ($index + 1))}}",
                repeatSchema);

            // Wrapped in a one-element list to match the layout parameter of SchemaRepeat.
            var schemasRepeat = new List<ISchema>();
            schemasRepeat.Add(repeatItemSchemas);
            return schemasRepeat;
        }

        /// <summary>
        /// Layout for one MonthlyIntervals row: a day range within the month plus warning and error
        /// thresholds, all inside one accordion panel.
        /// </summary>
        private static List<ISchema> RepeatMonthlyIntervalsSchema()
        {
            var repeatSchema = new List<ISchema>();

            // The range -31 to 31 allows counting back from the month's end, as the hint says: -1
            // is the last day and -2 the one before. New rows start at day 10 and end at day 25,
            // from the prototype.
            repeatSchema.Add(new SchemaInputAttrMsgs("StartDay", FieldType.Int, "Start day", "Choose start day in the month for the interval, you may also use negative values like -1 for the last day of month and so on", new AttributeRequierdMaxMin { required = true, max = 31, min = -31 }, new MessageRequierd { required = "Start day is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("EndDay", FieldType.Int, "End day", "Choose end day in the month for the interval, you may also use negative values like -1 for the last day of month and so on", new AttributeRequierdMaxMin { required = true, max = 31, min = -31 }, new MessageRequierd { required = "End day is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Warning.Min", FieldType.Int, "Warning - min", "The minimum number of expected events. If the number of events is lower than the specified value, a Warning alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning min number of events is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Warning.Max", FieldType.Int, "Warning - max", "The maximum number of expected events. If the number of events is higher than the specified value, a Warning alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning max number of events" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Warning.LogText", FieldType.String, "Warning - Log Text", "The log text to display when raising the warning instead of the default log text", new AttributeRequierd { required = false }, new MessageRequierd() { required = "Warning log text is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Error.Min", FieldType.Int, "Error - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Error alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning min number of events is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Error.Max", FieldType.Int, "Error - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Error alert will be raised", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Warning max number of events" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Error.LogText", FieldType.String, "Error - Log Text", "The log text to display when raising the error instead of the default log text", new AttributeRequierd { required = false }, new MessageRequierd() { required = "Warning log text is required" }));

            
            // The header only numbers the row. The first row reads "Monthly Interval #1" because
            // $index starts at 0.
            var repeatItemSchemas = new SchemaContainers(ContainerType.Acordion);
            repeatItemSchemas.AddSchemaInContainer(
                "accordionInterval",
                "Monthly Interval #{{$index + 1}}",
                repeatSchema);

            var schemasRepeat = new List<ISchema>();
            schemasRepeat.Add(repeatItemSchemas);
            return schemasRepeat;
        }

        /// <summary>
        /// Single-field layout used by both the non-event and the ack/nack ignore-date repeats, so
        /// changing it affects both.
        /// </summary>
        private static List<ISchema> RepeatIgnoreDatesSchema()
        {
            var repeatSchema = new List<ISchema>();

            // Required pattern string. Per the hint, the YYYY, MM and DD tokens stand for the
            // current year, month and day; the prototype rows use the YYYY token with a fixed
            // month and day.
            repeatSchema.Add(new SchemaInputAttrMsgs("Date", FieldType.String, "Ignore date", "YYYY will be replaced with current year, MM  will be replaced with current month and DD will be replaced with current day", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Date is required" }));

            return repeatSchema;
        }

        /// <summary>
        /// Layout for one MatchingEvents row inside an AckNackViews row. Each row describes one
        /// expected event in a sequence, with time limits measured from the previous event.
        /// </summary>
        private static List<ISchema> RepeatMatchingEventSchema()
        {
            var repeatSchema = new List<ISchema>();

            repeatSchema.Add(new SchemaInputAttrMsgs("EndPointId", FieldType.String, "End Point Id", "Check for this End Point in the group", new AttrShowRequierdOnCheckbox("EndPointMatching") { ngRequired = "$AutoField.this.AckNackViews[$parent.$index].EndPointMatching", ngShow = "$AutoField.this.AckNackViews[$parent.$index].EndPointMatching" }, new MessageRequierd { required = "End Point Id is required" }));

            // The hint embeds an ng-if span that adds the word "first" only on row 0.
            repeatSchema.Add(new SchemaInputAttrMsgs("MessageType", FieldType.String, "Message Type", "Check for this Message Type <span ng-if=\"$index==0\">first</span> in the group, The Message Type must be exactly typed as the stored one in Integration Manager", new AttributeRequierd { required = false }, new MessageRequierd { required = "Message Type is required" }));

            // "$index>0" ties both time span fields to every row after the first. The first row
            // has no previous event to measure from, which matches the zero spans of the
            // prototype's Order 0 entry.
            repeatSchema.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.String, "Warning Time Span", "The longest allowed time to wait for the Event since previous Event before raising a warning. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttrShowRequierdOnIndex("$index>0"), new MessageRequierd { required = "Warning Time Span is required" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.String, "Error Time Span", "The longest allowed time to wait for the Event since previous Event before raising a error. (days.hours:minutes:seconds e.g 7.12:30:59)", new AttrShowRequierdOnIndex("$index>0"), new MessageRequierd { required = "Error Time Span is required" }));

            return repeatSchema;
        }

        /// <summary>
        /// Returns the repeat for the AckNackViews list. New rows start with the prototype below,
        /// including two matching events.
        /// </summary>
        private static ISchema GetAckNackViews()
        {
            // Prototype row. SearchTimeSpan is a zero TimeSpan, the group limit is 1000, and both
            // lists are created so that nested keys resolve.
            var repeatAckNackViewItem = new AckNackView()
            {
                Name = string.Empty,
                Description = string.Empty,
                Impersonation = new Impersonation()
                {
                    Enabled = false,
                    DomainUser = string.Empty,
                    Password = string.Empty,
                },
                URI = string.Empty,
                SearchTimeSpan = new System.TimeSpan(),
                IgnoreDates = new List<IgnoreDate>(),
                SearchMaxNumberOfGroups = 1000,
                MatchingEvents = new List<MatchingEvent>()
                {
                    new MatchingEvent()
                    {
                        // The two seeded events: Order 0 with zero spans, and Order 1 with a
                        // one-day warning span and a two-day error span (TimeSpan arguments are
                        // days, hours, minutes, seconds).
                        Order = 0,
                        WarningTimeSpan = new System.TimeSpan(0,0,0,0),
                        ErrorTimeSpan = new System.TimeSpan(0,0,0,0),
                    },
                    new MatchingEvent()
                    {
                        Order = 1,
                        WarningTimeSpan = new System.TimeSpan(1,0,0,0),
                        ErrorTimeSpan = new System.TimeSpan(2,0,0,0),
                    },
                },
            };
					
            // Same structure as the non-event repeat: key, title, help text, row layout,
            // prototype.
            var repeatAckNackViews = new SchemaRepeat("AckNackViews", "Ack Nack Views", "The ack nack event settings for monitoring non-events based on log views", RepeatAckNackViewsSchema(), repeatAckNackViewItem);

            return repeatAckNackViews;
        }

        /// <summary>
        /// Lays out one ack/nack row as an accordion panel with three tabs: Configuration,
        /// Evaluation and Ignore dates.
        /// </summary>
        private static List<ISchema> RepeatAckNackViewsSchema()
        {
            var tabViewSchemas = new SchemaContainers(ContainerType.Tabs);
            var tabViewSchema = new List<ISchema>();

            tabViewSchema.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "The name of this ack nack configuration", new AttributeRequierd { required = true }, new MessageRequierd { required = "Name is required" }));

            tabViewSchema.Add(new SchemaInputAttrMsgs("Description", FieldType.String, "Description", "Description about this ack nack configuration", new AttributeRequierd { required = false }, new MessageRequierd { required = "Description is required" }));

            tabViewSchema.Add(new SchemaInputAttrMsgs("URI", FieldType.String, "Log View API URI", "A valid search result web api URI, containing the search being used by this ack nack configuration", new AttributeRequierd { required = true }, new MessageRequierd { required = "URI is required" }));

            tabViewSchema.Add(new SchemaInput("Impersonation.Enabled", FieldType.Checkbox, "Use Impersonation", "Check to use another user account when accessing the Log View"));

            tabViewSchema.Add(new SchemaInputAttrMsgs("Impersonation.DomainUser", FieldType.String, "Domain User", "Format DOMAIN\\User", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Domain User is required" }));

            tabViewSchema.Add(new SchemaInputAttrMsgs("Impersonation.Password", FieldType.Password, "Password", "The password for the account", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Password is required" }));
						
            // Edited as a string in the days.hours:minutes:seconds format, although the prototype
            // stores a System.TimeSpan here.
            tabViewSchema.Add(new SchemaInputAttrMsgs("SearchTimeSpan", FieldType.String, "Search Time Span", "Determines how far back in time to perform the evaluation. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Time span is required" }));
						
            // Required integer with no min or max attribute, so the recommended limit in the hint
            // is advice only.
            tabViewSchema.Add(new SchemaInputAttrMsgs("SearchMaxNumberOfGroups", FieldType.Int, "Maximum number of groups to evaluate", "Restrict the number of events to evaluate. Recommended value is max 200 - a higher number affects performance", new AttributeRequierd { required = true }, new MessageRequierd { required = "MaxNumberOfEventsToQuery is required" }));

            // Plain checkbox with no attributes; nothing else in this layout is keyed on it.
            tabViewSchema.Add(new SchemaInput("DelayedWarningEnabled", FieldType.Checkbox, "Warn for delayed records", "When checked, this Ack Nack view with delayed records within the search time span is evaluated as in state Warning"));

            // Evaluation tab
            var tabEvaluationSchema = new List<ISchema>();

            var repeatMatchingEvent = new SchemaRepeat("MatchingEvents",
                "Matching Events",
                "",
                RepeatMatchingEventSchema(),
                new MatchingEvent()
            );
            tabEvaluationSchema.Add(repeatMatchingEvent);

            // Other fields refer to this checkbox by key: the EndPointId field in
            // RepeatMatchingEventSchema reads it through $parent.$index.
            tabEvaluationSchema.Add(new SchemaInput("EndPointMatching", FieldType.Checkbox, "Use End Point matching", "If reqeust and response messages are of the same type but is sent and recived on diffrent ports you can use End Point matching"));

            // Reuses RepeatIgnoreDatesSchema. The key is IgnoreDates directly on the row, unlike
            // the non-event version, which sits under TimeConfiguration.
            var repeatIgnoreDate = new SchemaRepeat("IgnoreDates",
                "Ignore dates",
                "Dates being excluded in the validation of the number of messages",
                RepeatIgnoreDatesSchema(),
                new IgnoreDate()
                {
                    Date = "YYYY-12-24"
                }
            );

            // Tabs are appended in this order; the third call passes a single repeat instead of a
            // list.
            tabViewSchemas.AddSchemaInContainer("tabView", "Configuration", tabViewSchema);
            tabViewSchemas.AddSchemaInContainer("tabEvaluation", "Evaluation", tabEvaluationSchema);
            tabViewSchemas.AddSchemaInContainer("tabIgnoreDates", "Ignore dates", repeatIgnoreDate);

            // $index in this header is the AckNackViews row, so it shows that row's Name.
            var repeatAccordionSchemas = new SchemaContainers(ContainerType.Acordion);
            repeatAccordionSchemas.AddSchemaInContainer("accordionAckNackView", 
                "Ack Nack: {{$AutoField.this.AckNackViews[$index].Name}}", 
                tabViewSchemas);

            var repeatAccordionSchema = new List<ISchema>();

            repeatAccordionSchema.Add(repeatAccordionSchemas);
            return repeatAccordionSchema;
        }

        /// <summary>
        /// Fields for the Settings tab. They bind to top-level keys, not to any repeat row.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var tabSettings = new List<ISchema>();
            // Required free-text field; the hint lists example values, but no check limits the
            // input to them.
            tabSettings.Add(new SchemaInputAttrMsgs("Environment", FieldType.String, "Environment", "The Environment (Test/Prod/QA)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Environment is required" }));
            // SchemaCheckbox takes key, label and hint without an attribute or message object.
            tabSettings.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));

            return tabSettings;
        }

        /* HELPING METHODS */

        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            string groupId = string.Empty;
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                groupId = string.Format("{0}", parrentObjectName);
            }

            schema.Add(new SchemaInputAttrMsgs(groupId + "ApplicationId", FieldType.Int, "Application Id", "", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Application Id is required" }));
        }

        private static List<ISchema> RepeatApplicationsSchema()
        {
            var repeatSchema = new List<ISchema>();

            repeatSchema.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.Int, "ApplicationId", "A unique Id", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Unique postive id for the Application" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the Application could be an INT number for integrations", new AttributeRequierd { required = true }, new MessageRequierd() { required = "Unique name of the Application" }));

            repeatSchema.Add(new SchemaInputAttrMsgs("Description", FieldType.Text, "Description", "A short description about the Application", null, null));

            return repeatSchema;
        }

        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
