/*
 * Produces the JSON from which the configuration form is built. GetSchema puts the select values
 * and one tab container into a single container and serializes it with Json.NET. Each repeating
 * section has a template object that new entries start from, plus a field list from a private
 * builder. AddRegexMatchSchema adds the same six fields under the StartMatch and EndMatch
 * prefixes, so the dotted names address properties of the nested match objects. Select fields read
 * their options from the values object through expression strings.
 */
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings;
using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Helpers
{
    /// <summary>
    /// The configuration form of this agent (RemoteConfiguration.Schema): one tab for the log file
    /// events, one for the applications and one for the settings, built the way the other agents'
    /// RemoteConfigJsonHelper classes build theirs. Field names are the SettingsModel property names.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        public static string GetSchema()
        {
            var container = new AutoFieldsContainer();
            // The select expressions refer to $AutoField.values.CultureInfoList and
            // $AutoField.values.IncludeFileByTime, so renaming those dictionaries breaks the
            // selects.
            container.values = new LogFileEventsStaticValues();
            container.schema = new List<ISchema>();

            var tabs = new SchemaContainers(ContainerType.Tabs);

            // A new entry starts with a 10-minute warning span and a 20-minute error span, and
            // includes files by modified time within one day.
            var schemaEvents = new SchemaRepeat("LogFileEvents", "Log File Events",
                "Pairs of start and end lines that must occur within the warning and error time spans",
                RepeatLogFileEventsSchema(), new LogFileEvent
                {
                    ApplicationId = 0,
                    Name = string.Empty,
                    Description = string.Empty,
                    Folder = string.Empty,
                    Filter = string.Empty,
                    WarningTimeSpan = "0.00:10:00",
                    ErrorTimeSpan = "0.00:20:00",
                    StartMatch = new RegexMatch(),
                    EndMatch = new RegexMatch(),
                    IncludeFileByTime = IncludeFileByTime.Modified,
                    IncludeFileTimeSpan = "1.00:00:00"
                });

            // The template application id is -1, while the event template uses 0. The required
            // message asks the user for a unique positive id.
            var schemaApplication = new SchemaRepeat("Applications", "Applications",
                "Applications make it easier to separate the log file events",
                RepeatApplicationsSchema(), new Application
                {
                    ApplicationId = -1,
                    Name = string.Empty,
                    Description = string.Empty,
                });

            // Tabs appear in the order these calls add them.
            tabs.AddSchemaInContainer("tabLogFileEvents", "Log File Events", schemaEvents);
            tabs.AddSchemaInContainer("tabApplication", "Applications", schemaApplication);
            tabs.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            container.schema.Add(tabs);

            // The whole container is serialized, including both value dictionaries, so the output
            // lists every specific culture.
            return JsonConvert.SerializeObject(container);
        }

        private static List<ISchema> GetSettings()
        {
            var schemaList = new List<ISchema>();

            schemaList.Add(new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment",
                "The Environment (Test/Prod/QA)", new AttributeRequierd { required = true },
                new MessageRequierd { required = "Environment is required" }));

            schemaList.Add(new SchemaCheckbox("Debug", "Debug",
                "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));

            // The key is used as the option value, so the setting stores the culture name, for
            // example "en-US".
            schemaList.Add(new SchemaSelect("CultureInfo", "Culture Information",
                "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times",
                "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));

            return schemaList;
        }

        private static List<ISchema> RepeatLogFileEventsSchema()
        {
            var accordion = new SchemaContainers(ContainerType.Accordion);

            var schemaList = new List<ISchema>();

            // Field names must equal the LogFileEvent property names, because entered values bind
            // to the settings by these names.
            schemaList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Display name", "A unique name for the log file event", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display name is required" }));

            schemaList.Add(new SchemaInputAttrMsgs("Folder", FieldType.Text, "Folder", "The folder holding the log files", new AttributeRequierd { required = true }, new MessageRequierd { required = "Folder is required" }));

            schemaList.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.Number, "Application Id", "", new AttributeRequierd { required = true }, new MessageRequierd { required = "Application Id is required" }));

            schemaList.Add(new SchemaInput("Description", FieldType.TextArea, "Description", ""));

            schemaList.Add(new SchemaInput("Filter", FieldType.Text, "Filter", "RegEx format to only read specific log files"));

            // JSON object keys are strings, so key*1 turns each key back into a number and the
            // stored value is the enum's integer.
            schemaList.Add(new SchemaSelect("IncludeFileByTime", "Include files by time", "Which of the log files are read", "(key*1) as value for (key,value) in $AutoField.values.IncludeFileByTime"));

            schemaList.Add(new SchemaInput("IncludeFileTimeSpan", FieldType.Text, "Include file time span", "The time span used by the time span choices (days.hours:minutes:seconds e.g 1.00:00:00)"));

            // The span text uses the same days.hours:minutes:seconds format as the template
            // defaults "0.00:10:00" and "0.00:20:00".
            schemaList.Add(new SchemaInput("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time between start and end before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaList.Add(new SchemaInput("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time between start and end before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaList.Add(new SchemaCheckbox("ShowLinesInAction", "Show lines", "Show the matched lines in the details"));

            AddRegexMatchSchema(schemaList, "StartMatch", "Start");
            AddRegexMatchSchema(schemaList, "EndMatch", "End");

            // The accordion header is bound to each entry's Name, so every event's panel is titled
            // with its display name.
            accordion.AddSchemaInContainer("accordionLogFileEvent", "{{$AutoField.this.LogFileEvents[$index].Name}}", schemaList);

            return new List<ISchema> { accordion };
        }

        /// <summary>
        /// With name "StartMatch" and title "Start", the first field is "StartMatch.LineContains",
        /// labelled "Start line contains". Of the six fields, only LineContains is required.
        /// </summary>
        private static void AddRegexMatchSchema(List<ISchema> schemaList, string name, string title)
        {
            schemaList.Add(new SchemaInputAttrMsgs(name + ".LineContains", FieldType.Text, title + " line contains", "RegEx a line must match", new AttributeRequierd { required = true }, new MessageRequierd { required = "Line contains is required" }));
            schemaList.Add(new SchemaInput(name + ".MatchDate", FieldType.Text, title + " match date", "RegEx giving the date of the line"));
            schemaList.Add(new SchemaInput(name + ".MatchDateGroups", FieldType.Text, title + " match date groups", "Groups of the date expression, e.g. $1"));
            schemaList.Add(new SchemaInput(name + ".MatchValue", FieldType.Text, title + " match value", "RegEx giving the value pairing start and end lines"));
            schemaList.Add(new SchemaInput(name + ".MatchValueGroups", FieldType.Text, title + " match value groups", "Groups of the value expression, e.g. $1"));
            schemaList.Add(new SchemaInput(name + ".ErrorIfOnLine", FieldType.Text, title + " error if on line", "RegEx marking the line as an error"));
        }

        /// <summary>
        /// These fields are returned without a container, so each application's fields are shown
        /// flat, unlike the accordion used for events.
        /// </summary>
        private static List<ISchema> RepeatApplicationsSchema()
        {
            var schemaList = new List<ISchema>();

            schemaList.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.Number, "ApplicationId", "A unique Id",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Unique postive id for the Application" }));

            // The label is empty, so only the help text describes the field.
            schemaList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "", "Name of the Application",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Application is required" }));

            schemaList.Add(new SchemaInput("Description", FieldType.TextArea, "", "Description about the Application"));

            return schemaList;
        }
    }
}
