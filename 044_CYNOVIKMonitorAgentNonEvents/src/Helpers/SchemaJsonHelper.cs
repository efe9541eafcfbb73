/*
 * Builds the JSON description of a configuration form for the non-event monitor agent, along with
 * the default values that new entries start from. GetSchema is the only public entry: it fills an
 * AutoFieldsContainer with a tab container whose three tabs come from GetNonEventViews,
 * GetAckNackViews and GetSettings, then serializes the whole tree with Newtonsoft.Json. The view
 * builders wrap their field lists in repeat schemas, so each configured view gets its own
 * accordion section with its own tabs. Nested repeats do the same for partial intervals, monthly
 * intervals and ignore dates. Field keys are dotted property paths relative to the object each
 * repeat holds, which is why they mirror the nesting of the default objects built alongside them.
 */
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using Newtonsoft.Json;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
using System;

namespace CYNOVIK.MonitorAgent.NonEvents.Helpers
{
    /// <summary>
    /// Holds only static builders. Because it is a non-nested static class, the two private
    /// extension methods at its end can extend List&lt;ISchema&gt; and AutoFieldsContainer.
    /// </summary>
    public static class SchemaJsonHelper
    {
        /// <summary>
        /// Produces the complete form description as one JSON string. Each call rebuilds the whole
        /// object tree from scratch, and nothing is cached between calls.
        /// </summary>
        public static string GetSchema()
        {
            AutoFieldsContainer autoFieldsContainer = new AutoFieldsContainer();
            // The values object is serialized next to the schema. The day-of-week selects in
            // RepeatPartialIntervalsSchema read their options from $AutoField.values.DayOfWeek, a
            // path under this object.
            autoFieldsContainer.values = new NonEventsStaticValues();
            // The AddSchema extension at the end of the class appends to this list, so the list
            // has to exist before the tab container is added.
            autoFieldsContainer.schema = new List<ISchema>();


            // Each call pairs a container key, a visible title and the schema for that tab.
            // GetNonEventViews and GetAckNackViews pass a single repeat schema, while GetSettings
            // passes a plain list of fields.
            SchemaContainers tabContainers = new SchemaContainers(ContainerType.Tab);
            tabContainers.AddSchemaInContainer("tabNonEventViews", "Non Events", GetNonEventViews());
            tabContainers.AddSchemaInContainer("tabAckNackViews", "Ack Nack", GetAckNackViews());
            tabContainers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            autoFieldsContainer.AddSchema(tabContainers);

            // No serializer settings are passed, so Newtonsoft's defaults apply to both the values
            // and the nested schema objects.
            return JsonConvert.SerializeObject(autoFieldsContainer);
        }

        /// <summary>
        /// Builds the repeat for the list of non-event views. The default object is a fully
        /// populated NonEventView with empty strings, -1 thresholds and empty lists. A newly added
        /// entry therefore already has every nested object that paths such as
        /// TimeConfiguration.Warning.Min point into.
        /// </summary>
        private static ISchema GetNonEventViews()
        {
            NonEventView defaultObject = new NonEventView();
            defaultObject.Name = string.Empty;
            defaultObject.Description = string.Empty;
            defaultObject.Impersonation = new Impersonation() { Enabled = false, DomainUser = string.Empty, Password = string.Empty };
            defaultObject.URI = string.Empty;
            defaultObject.TimeConfiguration = new NonEventTimeConfiguration();
            defaultObject.TimeConfiguration.TimeSpan = string.Empty;
            // Min and Max start at -1 for both warning and error. The same -1 pair is repeated in
            // every MinMax initializer in this class, so changing the convention means changing
            // each of them.
            defaultObject.TimeConfiguration.Warning = new MinMax() { Min = -1, Max = -1, LogText = string.Empty };
            defaultObject.TimeConfiguration.Error = new MinMax() { Min = -1, Max = -1, LogText = string.Empty };
            defaultObject.TimeConfiguration.IgnoreDates = new List<IgnoreDate>();
            defaultObject.TimeConfiguration.Intervals = new List<PartialInterval>();
            defaultObject.MonthlyIntervals = new List<MonthlyInterval>();

            // The first argument is the key for the list on the saved configuration. The accordion
            // title in RepeatNonEventViewsSchema indexes the same key (NonEventViews[$index]), so
            // renaming one requires renaming the other.
            SchemaRepeat repeatSchema = new SchemaRepeat("NonEventViews", "Non Event Views", "The non event settings for monitoring non-events based on log views.", RepeatNonEventViewsSchema(), defaultObject);

            return repeatSchema;
        }

        /// <summary>
        /// Returns the per-item layout for one non-event view: an accordion section titled with the
        /// view's Name. It contains five tabs: basic settings, full-interval thresholds, and three
        /// nested repeats. The result is a one-element list because SchemaRepeat takes its item
        /// layout as a list.
        /// </summary>
        private static List<ISchema> RepeatNonEventViewsSchema()
        {
            // These tabs are placed inside the accordion built at the end of this method, not in
            // the root tab set.
            SchemaContainers schemaContainers = new SchemaContainers(ContainerType.Tab);


            List<ISchema> nonEventViewconfiguration = new List<ISchema>();

            // Each SchemaInputAttrMsgs takes a key, field type, label, help text, a validation
            // attribute and its matching message. Name and URI are marked required, while
            // Description is optional.
            nonEventViewconfiguration.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "The user friendly display name for this non event configuration.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Name is required." }));
            nonEventViewconfiguration.Add(new SchemaInputAttrMsgs("Description", FieldType.Text, "Description", "Description for this specific configuration.", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "" }));
            nonEventViewconfiguration.Add(new SchemaInputAttrMsgs("URI", FieldType.Text, "Log View API URI", "A valid search result web api URI, containing the search being used by this non event view. Simply copy paste the URI here, do not modify.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "URI is required." }));

            //Impersonation
            nonEventViewconfiguration.Add(new SchemaInput("Impersonation.Enabled", FieldType.Checkbox, "Use Impersonation", "Use another user account for accessing the Log View. "));
            // Domain user and password use AttrShowRequierdOnCheckbox bound to the
            // Impersonation.Enabled key, which ties both fields to that checkbox instead of making
            // them unconditionally required. The default object sets Enabled to false.
            nonEventViewconfiguration.Add(new SchemaInputAttrMsgs("Impersonation.DomainUser", FieldType.Text, "Domain User", "Format DOMAIN\\User.",
                new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Domain User is required" }));
            nonEventViewconfiguration.Add(new SchemaInputAttrMsgs("Impersonation.Password", FieldType.Password, "Password", "The password for the account.",
                new AttrShowRequierdOnCheckbox("Impersonation.Enabled"),
                new MessageRequierd() { required = "Password is required" }));

            // Fields for the Full Interval tab. Keys under TimeConfiguration match the
            // NonEventTimeConfiguration object on the default view.
            List<ISchema> timeSchema = new List<ISchema>();

            // The timespan is plain text. Per its help text, "7.12:30:59" means 7 days, 12 hours,
            // 30 minutes and 59 seconds.
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.TimeSpan", FieldType.Text, "Timespan - Full interval", "Determines how far back in time to perform the evaluation. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Timespan is required." }));
            // The threshold fields below refer to this checkbox by this exact key string, so the
            // key and those references must change together.
            timeSchema.Add(new SchemaInput("FullIntervallEvaluationEnabled", FieldType.Checkbox, "Full interval evaluation", "Determines if the a full intervall evaluation will be done or not."));

            // Min and Max use AttrShowRequierdOnCheckbox, while the two LogText fields use
            // AttributeShowOnCheckbox; all of them are keyed to the full-interval checkbox.
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Warning.Min", FieldType.Numeric, "Warning - Min", "The minimum number of expected events. If the number of events is lower than the specified value, an Warning alert will be raised.",
                new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"),
                new MessageRequierd() { required = "Warning min number of events is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Warning.Max", FieldType.Numeric, "Warning - Max", "The maximum number of expected events. If the number of events is higher than the specified value, an Warning alert will be raised.",
                  new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"),
                new MessageRequierd() { required = "Warning max number of events" }));
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Warning.LogText", FieldType.Text, "Warning - Log Text", "The log text to display when raising the warning instead of the default log text.",
                new AttributeShowOnCheckbox("FullIntervallEvaluationEnabled"),
                new MessageRequierd() { required = "Warning log text is required." }));

            //Error Fields 
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Error.Min", FieldType.Numeric, "Error - Min", "The minimum number of expected events. If the number of events is lower than the specified value, an Error alert will be raised.",
                new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"),
                new MessageRequierd() { required = "Warning min number of events is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Error.Max", FieldType.Numeric, "Error - Max", "The maximum number of expected events. If the number of events is higher than the specified value, an Error alert will be raised.",
                new AttrShowRequierdOnCheckbox("FullIntervallEvaluationEnabled"),
                new MessageRequierd() { required = "Warning max number of events" }));
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.Error.LogText", FieldType.Text, "Error - Log Text", "The log text to display when raising the error instead of the default log text.",
                new AttributeShowOnCheckbox("FullIntervallEvaluationEnabled"),
                new MessageRequierd() { required = "Warning log text is required." }));
            // The Configuration and Full Interval tabs take plain field lists, while each of the
            // three tabs added after them holds a single nested repeat.
            schemaContainers.AddSchemaInContainer("tabView", "Configuration", nonEventViewconfiguration);
            schemaContainers.AddSchemaInContainer("tabFullInterval", "Full Interval", timeSchema);


            // Each partial interval is stored under the view's TimeConfiguration.Intervals,
            // matching the empty list on the default object. A new interval starts as Monday
            // 00:00:00 to Monday 23:59:59, with -1 thresholds.
            SchemaRepeat repeatPartialInterval = new SchemaRepeat("TimeConfiguration.Intervals", "Partial Intervals", "Partial Intervals", RepeatPartialIntervalsSchema(), new PartialInterval()
            {
                Warning = new MinMax() { Min = -1, Max = -1, LogText = string.Empty },
                Error = new MinMax() { Min = -1, Max = -1, LogText = string.Empty },
                Start = new DayTime() { DayOfWeek = DayOfWeek.Monday, Time = "00:00:00" },
                End = new DayTime() { DayOfWeek = DayOfWeek.Monday, Time = "23:59:59" }
            });

            schemaContainers.AddSchemaInContainer("tabPartialIntervals", "Partial Intervals", repeatPartialInterval);

            // Monthly intervals sit directly on the view under the key MonthlyIntervals, not under
            // TimeConfiguration. A new entry spans day 10 to day 25, with -1 thresholds.
            SchemaRepeat repeatMonthlyInterval = new SchemaRepeat("MonthlyIntervals", "Monthly Intervals", "Monthly Intervals", RepeatMonthlyIntervalsSchema(), new MonthlyInterval()
                {
                    Warning = new MinMax() { Min = -1, Max = -1, LogText = string.Empty },
                    Error = new MinMax() { Min = -1, Max = -1, LogText = string.Empty },
                    StartDay = 10,
                    EndDay = 25
                });
            schemaContainers.AddSchemaInContainer("tabMonthlyIntervals", "Monthly Intervals", repeatMonthlyInterval);


            // A new ignore date starts as "YYYY-12-24", using the YYYY placeholder that the Date
            // field's help text describes as the current year.
            SchemaRepeat repeatIgnoreDates = new SchemaRepeat("TimeConfiguration.IgnoreDates", "Ignore dates", "Dates being excluded in the validation of the number of messages.", RepeatIgnoreDatesSchema(), new IgnoreDate()
                 {
                     Date = "YYYY-12-24"
                 });
            schemaContainers.AddSchemaInContainer("tabIgnoreDates", "Ignore dates", repeatIgnoreDates);

            // This accordion wraps the whole tab set. Its title template reads the current item's
            // Name through $index, so two views named A and B are headed "Non Event View: A" and
            // "Non Event View: B".
            SchemaContainers repeatContainer = new SchemaContainers(ContainerType.Accordion);

            repeatContainer.AddSchemaInContainer("accordionNonEventsView", "Non Event View: {{$AutoField.this.NonEventViews[$index].Name}}", schemaContainers);

            List<ISchema> newSchema = new List<ISchema>();
            newSchema.Add(repeatContainer);

            return newSchema;
        }

        /// <summary>
        /// Item layout for one partial interval: start and end day-of-week selects with text times,
        /// then warning and error thresholds, wrapped in an accordion headed "Partial Interval #n".
        /// Keys are relative to a PartialInterval, so "Start.DayOfWeek" maps to its
        /// Start.DayOfWeek.
        /// </summary>
        private static List<ISchema> RepeatPartialIntervalsSchema()
        {
            List<ISchema> timeSchema = new List<ISchema>();
            SchemaContainers schemaContainers = new SchemaContainers(ContainerType.Accordion);

            // The options expression multiplies each key by 1, so the selected value is a number
            // rather than the key's text. This matches the DayOfWeek enum value held by the
            // default DayTime.
            timeSchema.Add(new SchemaSelect("Start.DayOfWeek", "Start day", "Choose start day for interval", "(key*1) as value for (key,value) in $AutoField.values.DayOfWeek"));
            // Start and end times are optional text fields. Their defaults use the
            // hours:minutes:seconds form, "00:00:00" and "23:59:59".
            timeSchema.Add(new SchemaInputAttrMsgs("Start.Time", FieldType.Text, "Start time", "Time of day", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Warning log text is required." }));

            timeSchema.Add(new SchemaSelect("End.DayOfWeek", "End day", "Choose end day for interval", "(key*1) as value for (key,value) in $AutoField.values.DayOfWeek"));
            timeSchema.Add(new SchemaInputAttrMsgs("End.Time", FieldType.Text, "End time", "Time of day", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Warning log text is required." }));

            // These thresholds are always required through AttributeRequierd, unlike the
            // full-interval ones, which depend on the full-interval checkbox.
            timeSchema.Add(new SchemaInputAttrMsgs("Warning.Min", FieldType.Numeric, "Warning - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Warning alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning min number of events is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("Warning.Max", FieldType.Numeric, "Warning - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Warning alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning max number of events" }));
            timeSchema.Add(new SchemaInputAttrMsgs("Warning.LogText", FieldType.Text, "Warning - Log Text", "The log text to display when raising the warning instead of the default log text.", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Warning log text is required." }));

            timeSchema.Add(new SchemaInputAttrMsgs("Error.Min", FieldType.Numeric, "Error - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Error alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning min number of events is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("Error.Max", FieldType.Numeric, "Error - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Error alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning max number of events" }));
            timeSchema.Add(new SchemaInputAttrMsgs("Error.LogText", FieldType.Text, "Error - Log Text", "The log text to display when raising the error instead of the default log text.", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Warning log text is required." }));

            // Adding 1 to $index makes the first interval's title read #1 rather than #0.
            schemaContainers.AddSchemaInContainer("accordionInterval", "Partial Interval #{{$index + 1}}", timeSchema);

            List<ISchema> newSchema = new List<ISchema>();
            newSchema.Add(schemaContainers);

            return newSchema;
        }

        /// <summary>
        /// Uses the same threshold fields as a partial interval, but the window is given by day
        /// numbers within the month instead of weekday and time. Each entry is titled "Monthly
        /// Interval #n".
        /// </summary>
        private static List<ISchema> RepeatMonthlyIntervalsSchema()
        {
            List<ISchema> timeSchema = new List<ISchema>();
            SchemaContainers schemaContainers = new SchemaContainers(ContainerType.Accordion);

            // AttributeRequierdMaxMin bounds both day fields to -31..31. Under the help text's
            // convention, -1 is the last day of the month, so StartDay 25 with EndDay -1 describes
            // the 25th through month end.
            timeSchema.Add(new SchemaInputAttrMsgs("StartDay", FieldType.Numeric, "Start day", "Choose start day in the month for the interval, you may also use negative values like -1 for the last day of month and so on.", new AttributeRequierdMaxMin() { required = true, max = 31, min = -31 }, new MessageRequierd() { required = "Start day is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("EndDay", FieldType.Numeric, "End day", "Choose end day in the month for the interval, you may also use negative values like -1 for the last day of month and so on.", new AttributeRequierdMaxMin() { required = true, max = 31, min = -31 }, new MessageRequierd() { required = "End day is required." }));

            timeSchema.Add(new SchemaInputAttrMsgs("Warning.Min", FieldType.Numeric, "Warning - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Warning alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning min number of events is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("Warning.Max", FieldType.Numeric, "Warning - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Warning alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning max number of events" }));
            timeSchema.Add(new SchemaInputAttrMsgs("Warning.LogText", FieldType.Text, "Warning - Log Text", "The log text to display when raising the warning instead of the default log text.", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Warning log text is required." }));

            timeSchema.Add(new SchemaInputAttrMsgs("Error.Min", FieldType.Numeric, "Error - min", "The minimum number of expected events. If the number of events is lower than the specified value, an Error alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning min number of events is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("Error.Max", FieldType.Numeric, "Error - max", "The maximum number of expected events. If the number of events is higher than the specified value, an Error alert will be raised.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Warning max number of events" }));
            timeSchema.Add(new SchemaInputAttrMsgs("Error.LogText", FieldType.Text, "Error - Log Text", "The log text to display when raising the error instead of the default log text.", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Warning log text is required." }));

            schemaContainers.AddSchemaInContainer("accordionInterval", "Monthly Interval #{{$index + 1}}", timeSchema);

            List<ISchema> newSchema = new List<ISchema>();
            newSchema.Add(schemaContainers);

            return newSchema;
        }


        /// <summary>
        /// A single required text field. Both the non-event and ack nack views use it, each
        /// wrapping it in its own repeat with the same "YYYY-12-24" default.
        /// </summary>
        private static List<ISchema> RepeatIgnoreDatesSchema()
        {
            List<ISchema> timeSchema = new List<ISchema>();
            timeSchema.Add(new SchemaInputAttrMsgs("Date", FieldType.Text, "Ignore date", "YYYY will be replaced with current year, MM  will be replaced with current month and DD will be replaced with current day", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Date is required" }));

            return timeSchema;
        }

        /// <summary>
        /// Builds the repeat for ack nack views in the same way as GetNonEventViews. The default
        /// AckNackView carries empty texts, a zero wait time, a query limit of 1000 and message
        /// type id 0. Its AckNackTimeConfiguration gets only a timespan, ignore dates and a wait
        /// time, with no thresholds or intervals.
        /// </summary>
        private static ISchema GetAckNackViews()
        {
            AckNackView defaultObject = new AckNackView();
            defaultObject.Name = string.Empty;
            defaultObject.Description = string.Empty;
            defaultObject.Impersonation = new Impersonation() { Enabled = false, DomainUser = string.Empty, Password = string.Empty };
            defaultObject.URI = string.Empty;
            defaultObject.TimeConfiguration = new AckNackTimeConfiguration();
            defaultObject.TimeConfiguration.TimeSpan = string.Empty;
            defaultObject.TimeConfiguration.IgnoreDates = new List<IgnoreDate>();
            defaultObject.TimeConfiguration.LongestWaitTimeSpan = "0.00:00:00";
            // 1000 is the value recommended by the help text of the MaxNumberOfEventsToQuery
            // field.
            defaultObject.MaxNumberOfEventsToQuery = 1000;
            defaultObject.AckNackMessageTypeId = 0;

            // The key AckNackViews must match the list indexed in the accordion title built in
            // RepeatAckNackViewsSchema.
            SchemaRepeat repeatSchema = new SchemaRepeat("AckNackViews", "Ack Nack Views", "The ack nack event settings for monitoring non-events based on log views.", RepeatAckNackViewsSchema(), defaultObject);

            return repeatSchema;
        }

        /// <summary>
        /// Per-item layout for one ack nack view: an accordion titled with the view's Name, holding
        /// three tabs named Configuration, Evaluation and Ignore dates. Unlike non-event views, it
        /// has no full, partial or monthly interval tabs.
        /// </summary>
        private static List<ISchema> RepeatAckNackViewsSchema()
        {
            SchemaContainers schemaContainers = new SchemaContainers(ContainerType.Tab);


            List<ISchema> config = new List<ISchema>();

            config.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "The name of this ack nack event view.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "Name is required." }));
            config.Add(new SchemaInputAttrMsgs("Description", FieldType.Text, "Description", "Description about this ack nack event view.", new AttributeRequierd() { required = false }, new MessageRequierd() { required = "Description is required." }));
            config.Add(new SchemaInputAttrMsgs("URI", FieldType.Text, "Log View API URI", "A valid search result web api URI, containing the search being used by this ack nack event view.", new AttributeRequierd() { required = true }, new MessageRequierd() { required = "URI is required." }));
           
            //Impersonation
            config.Add(new SchemaInput("Impersonation.Enabled", FieldType.Checkbox, "Use Impersonation", "Check to use another user account when accessing the Log View"));
            config.Add(new SchemaInputAttrMsgs("Impersonation.DomainUser", FieldType.Text, "Domain User", "Format DOMAIN\\User.",
                new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Domain User is required" }));
            config.Add(new SchemaInputAttrMsgs("Impersonation.Password", FieldType.Password, "Password", "The password for the account.",
                new AttrShowRequierdOnCheckbox("Impersonation.Enabled"),
                new MessageRequierd() { required = "Password is required" }));

            schemaContainers.AddSchemaInContainer("tabView", "Configuration", config);


            List<ISchema> timeSchema = new List<ISchema>();

            // MaxNumberOfEventsToQuery and AckNackMessageTypeId are required numeric fields with
            // no range attribute. Their defaults are 1000 and 0.
            timeSchema.Add(new SchemaInputAttrMsgs("MaxNumberOfEventsToQuery", FieldType.Numeric, "Maximum number of events to evaluate", "Restrict the number of events to evaluate. Recommended value is 1000 - a higher number may affect performance.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "MaxNumberOfEventsToQuery is required." }));
            timeSchema.Add(new SchemaInputAttrMsgs("AckNackMessageTypeId", FieldType.Numeric, "Ack/Nack Message Type Id", "The Ack/Nack message type id stored in Integration Manager.", new AttributeRequierd() { required = true }, new MessageRequierd { required = "AckNackMessageTypeId is required" }));
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.TimeSpan", FieldType.Text, "Timespan", "Determines how far back in time to perform the evaluation. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Timespan is required." }));
            // Both timespans are free text in the days.hours:minutes:seconds form given in their
            // help text. The default wait time "0.00:00:00" is zero.
            timeSchema.Add(new SchemaInputAttrMsgs("TimeConfiguration.LongestWaitTimeSpan", FieldType.Text, "Wait time for Ack/Nack", "The timespan evaluating the time to wait for Ack/Nack. Format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "LongestWaitTimeSpan is required." }));

            schemaContainers.AddSchemaInContainer("tabEvaluation", "Evaluation", timeSchema);


            // Reuses the RepeatIgnoreDatesSchema item layout and default from the non-event views,
            // stored under this view's TimeConfiguration.IgnoreDates.
            SchemaRepeat repeatIgnoreDates = new SchemaRepeat("TimeConfiguration.IgnoreDates", "Ignore dates", "Dates being excluded in the validation of the number of messages.", RepeatIgnoreDatesSchema(), new IgnoreDate()
            {
                Date = "YYYY-12-24"
            });
            schemaContainers.AddSchemaInContainer("tabIgnoreDates", "Ignore dates", repeatIgnoreDates);

            SchemaContainers repeatContainer = new SchemaContainers(ContainerType.Accordion);

            // Same title pattern as the non-event accordion, but indexing AckNackViews, so each
            // section shows that view's Name.
            repeatContainer.AddSchemaInContainer("accordionAckNackView", "Ack Nack Event View: {{$AutoField.this.AckNackViews[$index].Name}}", schemaContainers);

            List<ISchema> newSchema = new List<ISchema>();
            newSchema.Add(repeatContainer);

            return newSchema;
        }
        
        /// <summary>
        /// Returns the Settings tab fields as a plain list with no repeat, so Environment and Debug
        /// each hold a single value rather than a list.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            List<ISchema> schema = new List<ISchema>();

            schema.Add(new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment", "The Environment (Test/Prod/QA)", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Environment is required" }));
            // Debug uses SchemaCheckbox, rather than a SchemaInput with FieldType.Checkbox as the
            // impersonation flags do.
            schema.Add(new SchemaCheckbox("Debug", "Debug", "Whether the agent should write debug information to the log file"));
            
            return schema;
        }

        /// <summary>
        /// Appends a required numeric ApplicationId field, prefixing its key with the parent name
        /// and a dot when one is given. For example, "Parent" gives "Parent.ApplicationId", while
        /// null, empty or whitespace gives "ApplicationId". As an extension on List&lt;ISchema&gt;,
        /// it is called as list.AddApplicationIdSchema(...).
        /// </summary>
        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            string container = string.Empty;
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                container = string.Format("{0}.", parrentObjectName);
            }

            schema.Add(new SchemaInputAttrMsgs(container + "ApplicationId", FieldType.Numeric, "Application Id", "", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Application Id is required" }));
        }

        /// <summary>
        /// Field list for one application entry: a numeric ApplicationId and a text Name, both
        /// required, plus a multi-line Description.
        /// </summary>
        private static List<ISchema> RepeatApplicationsSchema()
        {
            List<ISchema> schema = new List<ISchema>();
            schema.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.Numeric, "ApplicationId", "A unique Id", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Unique postive id for the Application" }));
            schema.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the Application could be an INT number for integrations", new AttributeRequierd() { required = true }, new MessageRequierd { required = "Unique name of the Application" }));
            // Description passes null for both the validation attribute and the messages, so it
            // carries no validation settings.
            schema.Add(new SchemaInputAttrMsgs("Description", FieldType.MultiLine, "Description", "A short description about the Application", null, null));
            return schema;
        }

        /// <summary>
        /// Extension that appends a schema to the container's schema list. It needs that list to
        /// have been created first, which GetSchema does before calling it.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
