/*
 * Builds the JSON definition of the SQL monitor agent's configuration form out of AutoFields
 * schema objects and returns it as a string. GetSchema is the only public entry point. It creates
 * the root container and one Tabs container with three tabs: SQL server connections, applications
 * and settings. It then serializes the tree with Json.NET. The private builders below each return
 * a single schema or a list of field schemas. Repeat schemas pair their item fields with a blank
 * model object whose property names match the field keys, and dotted keys such as
 * "Backup.WarningTimeSpan" address nested objects inside each repeated item. No state is shared
 * between calls, so every call builds a fresh tree.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIK.MonitorAgent.SQL.Models;
using AutoFields = CYNOVIK.Libraries.Model.AutoFields;
using Applications = CYNOVIK.Libraries.Contracts.DataContracts;
using System.Data;


namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    /// <summary>
    /// Stateless static helper; it also hosts the two private extension methods
    /// AddApplicationIdSchema and AddSchema used by the builders.
    /// </summary>
    public static class SchemaJsonHelper
    {
        /// <summary>
        /// Assembles the tree top-down: the Applications repeat is built first, then the three tabs
        /// are added to the Tabs container in the order SQL Servers, Applications, Settings, and
        /// only then is the Tabs container attached to the root and serialized.
        /// </summary>
        public static string GetSchema()
        {
            //container is the main class of the schema
            
            //so far all values is static, but may be extracted in the future
            var container = new AutoFields.AutoFieldsContainer { values = new SqlStaticValues(), schema = new List<AutoFields.Interfaces.ISchema>() };
            
            // Repeat keyed "Applications" whose item fields come from RepeatApplicationsSchema;
            // the blank Application (ApplicationId 0, empty Name and Description) carries the same
            // three property names as those field keys.
            var tabApplication = new AutoFields.SchemaRepeat("Applications", "Applications", "", RepeatApplicationsSchema(),
                new Applications.Application { ApplicationId = 0, Name = string.Empty, Description = string.Empty });
            
            // Enum.Parse resolves the container kind by name at run time, so it throws
            // ArgumentException if ContainerType has no member named "Tabs".
            var tabContainers = new AutoFields.SchemaContainers((AutoFields.ContainerType)Enum.Parse(typeof(AutoFields.ContainerType), "Tabs"));
            // AddSchemaInContainer takes a tab id, a visible title and the tab content, either a
            // single schema (GetSqlConnections) or a list (GetSettings).
            tabContainers.AddSchemaInContainer("tabSQL", "SQL Servers", GetSqlConnections());
            tabContainers.AddSchemaInContainer("tabApplication", "Applications", tabApplication);
            tabContainers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            
            // Appends through the AddSchema extension at the bottom of the class; this relies on
            // container.schema having been set to an empty list in the initializer above,
            // otherwise the Add would hit a null list.
            container.AddSchema(tabContainers);
            
            // Json.NET default settings are used, so the JSON property names are the public member
            // names of the AutoFields types, for example the lowercase values and schema of the
            // container.
            return JsonConvert.SerializeObject(container); 
        }

        /// <summary>
        /// Returns the Connections repeat together with the blank Connection used for it. The
        /// defaults enable all three checks, point the connection string at a local MSDB with
        /// trusted login and a 5 second timeout, set the time spans to "0.00:00:00" in the
        /// days.HH:mm:ss shape, and size thresholds of 2000/4000 MB for the database and 1000/2000
        /// MB for the log.
        /// </summary>
        private static AutoFields.Interfaces.ISchema GetSqlConnections()
        {
            var sqlServerObj = new Connection { 
                Name = string.Empty, 
                Description = string.Empty, 
                ConnectionString = @"Server=localhost;Database=MSDB;Trusted_Connection=True;Connection Timeout=5",
                Backup = new Backup{ Enabled = true, ApplicationId = 0, Description = string.Empty, WarningTimeSpan = "0.00:00:00", ErrorTimeSpan = "0.00:00:00"},
                Job = new Job{ Enabled = true, ApplicationId = 0, DurationWarning = 0, DurationError = 0, WarningTimeSpan="0.00:00:00", ErrorTimeSpan="0.00:00:00", UseCustomSqlStatementForConnection=false},
                SizeCheck = new SizeCheck { Enabled = true, ApplicationId = 0, WarningSizeMB = 2000, ErrorSizeMB = 4000, TransactionLogWarningSizeMB = 1000, TransactionLogErrorSizeMB = 2000 },

            };
            // The key "Connections" is also referenced by the accordion title expression in
            // RepeatConnectionsSchema, so renaming it means changing both places.
            return new AutoFields.SchemaRepeat("Connections", "SQL Servers", "The connections to SQL servers from wher to collect information", RepeatConnectionsSchema(), sqlServerObj);
        }

        /// <summary>
        /// Puts the connection's own fields and an inner Tabs container into one accordion section
        /// and returns a list holding only that accordion, so each repeated connection appears as
        /// one accordion panel.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> RepeatConnectionsSchema()
        {
            var list = new List<AutoFields.Interfaces.ISchema>();
            //if you have a repeat indide a repeat, all inner repeats must be containers, schemas such as repeat, input, codemirror, select, checkbox, radio, submit....
            var containerServer = new AutoFields.SchemaContainers((AutoFields.ContainerType)Enum.Parse(typeof(AutoFields.ContainerType), "Accordion"));
            // Required field; its required message reads "Connection string name is required", the
            // same text used for the ConnectionString field below.
            list.Add(new AutoFields.SchemaInputAttrMsgs("Name", AutoFields.FieldType.text, "Name", "Name of the connection.", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Connection string name is required" }));
            list.Add(new AutoFields.SchemaInput("Description", AutoFields.FieldType.text, "Description", "Logical short description for the named connection string."));
            list.Add(new AutoFields.SchemaInputAttrMsgs("ConnectionString", AutoFields.FieldType.text, "Connection String", "The connection string used by the SQL monitor Agent for this named connection.", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Connection string name is required" }));


            // Inner tabs for the four monitoring areas. Backup, Job and SizeCheck fields use
            // prefixed keys that target nested objects of the current Connection item. Sql
            // Statements is its own repeat.
            var containerServerInner = new AutoFields.SchemaContainers((AutoFields.ContainerType)Enum.Parse(typeof(AutoFields.ContainerType), "Tabs"));
            containerServerInner.AddSchemaInContainer("tabBackups", "Backups", GetBackup());
            containerServerInner.AddSchemaInContainer("tabJobs", "Jobs", GetJob());
            containerServerInner.AddSchemaInContainer("tabSizeChecks", "Size checks", GetSizeCheck());
            containerServerInner.AddSchemaInContainer("tabSqlStatements", "Sql Statements", GetSqlStatements());
            list.Add(containerServerInner);
            // The title template reads the Name of the connection at $index, so each panel header
            // shows that server's name; the whole list built above, inner tabs included, becomes
            // the panel body.
            containerServer.AddSchemaInContainer("accordionServer", "Server: {{$AutoField.this.Connections[$index].Name}}", list);
            return new List<AutoFields.Interfaces.ISchema>() { containerServer };
        }

        /// <summary>
        /// Repeat keyed "SqlStatements"; the blank SqlStatement defaults CommandType to
        /// System.Data's CommandType.Text and leaves the text fields empty.
        /// </summary>
        private static AutoFields.Interfaces.ISchema GetSqlStatements()
        {            
            return new AutoFields.SchemaRepeat("SqlStatements", "Sql Statements", "", RepeatSqlStatementsSchema(),
                new SqlStatement { 
                    ApplicationId = 0, Description = "", CommandType = CommandType.Text, DisplayName = "", ExecuteCommand = ""});
        }

        private static List<AutoFields.Interfaces.ISchema> RepeatSqlStatementsSchema()
        {
            var list = new List<AutoFields.Interfaces.ISchema>();
            // No parent name is given, so the key is plain "ApplicationId" relative to each
            // statement and the field gets the default required attribute.
            list.AddApplicationIdSchema();
            list.Add(new AutoFields.SchemaInputAttrMsgs("DisplayName", AutoFields.FieldType.text, "Display Name", "The user friendly name of this resource as provided to end users within Integration Manager",
                new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Display Name is requierd" }));
            // Options come from the ExecuteCommands map in the container's static values; key*1
            // turns each key into a number, so the selected CommandType is stored numerically
            // rather than as a string.
            list.Add(new AutoFields.SchemaSelect("CommandType", "Command Type", "The type of SQL command", "(key*1) as value for (key,value) in $AutoField.values.ExecuteCommands"));
            // Code editor field for the SQL text, configured with the "sql" mode.
            list.Add(new AutoFields.SchemaCodemirror("ExecuteCommand", "Execute Command", "The SQL command(s) to execute", "sql"));
            
            list.Add(new AutoFields.SchemaInput("Description", AutoFields.FieldType.text, "Description",
                "User friendly description for SQL Statement resource"));

            return list;
        }



        /// <summary>
        /// The Enabled checkbox is created with null attribute and message objects. The "Job"
        /// prefix then yields "Job.ApplicationId", which is always required, unlike the Backup tab
        /// where it is tied to the checkbox.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> GetJob()
        {
            var list = new List<AutoFields.Interfaces.ISchema>()
            {
               new AutoFields.SchemaInputAttrMsgs("Job.Enabled", AutoFields.FieldType.checkbox, "Enable monitoring of SQL Jobs", "If to check for Jobs on the SQL Server", null, null)
            };
            
            list.AddApplicationIdSchema("Job");
            

            // The four threshold fields below are marked always required, and each required
            // message simply repeats the field label.
            list.Add(new AutoFields.SchemaInputAttrMsgs("Job.WarningTimeSpan", AutoFields.FieldType.text, "Warning Time Span", "The longest allowed timespan for last run (days.HH:ii:ss)", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Warning Time Span" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("Job.ErrorTimeSpan", AutoFields.FieldType.text, "Error Time Span", "The longest allowed timespan for last run (days.HH:ii:ss)", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Error Time Span" }));
            // The duration fields use the text field type although their help text asks for
            // seconds.
            list.Add(new AutoFields.SchemaInputAttrMsgs("Job.DurationWarning", AutoFields.FieldType.text, "Duration Warning", "The longest allowed duration for SQL Job in seconds", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Duration Warning" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("Job.DurationError", AutoFields.FieldType.text, "Duration Error", "The longest allowed duration for SQL Job in seconds", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Duration Error" }));
            
            // Optional description; SchemaInput carries no required attribute.
            list.Add(new AutoFields.SchemaInput("Job.Description", AutoFields.FieldType.text, "Description", "User friendly description for resource"));
            // Nested repeat keyed "Job.SpecificJobs". A new entry starts with a 30 second warning
            // span ("0.00:00:30"), a 1 minute error span and ExpectedState true. Both durations
            // start at -1, which the field help describes as turning the duration check off.
            var repeatJobs = new AutoFields.SchemaRepeat("Job.SpecificJobs", "Specific Jobs", "", RepeatSpecificJobsSchema(), new SpecificJob { 
                ApplicationId = 0, 
                Description = "", 
                ErrorTimeSpan="0.00:01:00", WarningTimeSpan="0.00:00:30", DurationError=-1, DurationWarning=-1, ExpectedState=true, 
                JobName = "" });
            list.Add(repeatJobs);


            
            return list;
        }

        /// <summary>
        /// Item fields for one specific job; keys carry no prefix because they are relative to each
        /// SpecificJobs entry.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> RepeatSpecificJobsSchema()
        {
            var list = new List<AutoFields.Interfaces.ISchema>();
            list.AddApplicationIdSchema();
            list.Add(new AutoFields.SchemaInputAttrMsgs("JobName", AutoFields.FieldType.text, "Job Name", "The name of the specific job.", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Job Name is required" }));
            list.Add(new AutoFields.SchemaInput("ExpectedState", AutoFields.FieldType.checkbox, "Expected State Enabled", "Checked if the SQL job is expected to be enabled, otherwise disabled"));
            // The time-span and duration fields are linked through AttrShowRequierdOnCheckbox to
            // the ExpectedState checkbox of the same entry, whereas JobName is always required.
            list.Add(new AutoFields.SchemaInputAttrMsgs("WarningTimeSpan", AutoFields.FieldType.text, "Warning Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds)", new AutoFields.AttrShowRequierdOnCheckbox("ExpectedState"), new AutoFields.MsgsRequierd { required = "Warning Time Span" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("ErrorTimeSpan", AutoFields.FieldType.text, "Error Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds)", new AutoFields.AttrShowRequierdOnCheckbox("ExpectedState"), new AutoFields.MsgsRequierd { required = "Error Time Span" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("DurationWarning", AutoFields.FieldType.text, "Duration Warning", "The longest allowed duration for SQL Job in seconds (set value -1 to disable this check)", new AutoFields.AttrShowRequierdOnCheckbox("ExpectedState"), new AutoFields.MsgsRequierd { required = "Duration Warning" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("DurationError", AutoFields.FieldType.text, "Duration Error", "The longest allowed duration for SQL Job in seconds (set value -1 to disable this check)", new AutoFields.AttrShowRequierdOnCheckbox("ExpectedState"), new AutoFields.MsgsRequierd { required = "Duration Error" }));
            list.Add(new AutoFields.SchemaInput("Description", AutoFields.FieldType.text, "Description", "User friendly description for resource"));

            return list;

            

        }

        /// <summary>
        /// Mirrors GetJob for database size thresholds: prefixed "SizeCheck." keys, number fields,
        /// and the Enabled checkbox created with null attribute and message objects.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> GetSizeCheck()
        {
            var list = new List<AutoFields.Interfaces.ISchema>()
            {
               new AutoFields.SchemaInputAttrMsgs("SizeCheck.Enabled", AutoFields.FieldType.checkbox, "Enable Size Check", "If to check for Size Check on the SQL Server", null, null)
            };

            // Produces the key "SizeCheck.ApplicationId" with the default required attribute.
            list.AddApplicationIdSchema("SizeCheck");


            // All four size thresholds are required number fields; their defaults for a new
            // connection come from GetSqlConnections (2000, 4000, 1000, 2000).
            list.Add(new AutoFields.SchemaInputAttrMsgs("SizeCheck.WarningSizeMB", AutoFields.FieldType.number, "Warning Size in Megabyte", "The size of the database to trigger Warning alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Warning Size in Megabyte" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("SizeCheck.ErrorSizeMB", AutoFields.FieldType.number, "Error Size in Megabyte", "The size of the database to trigger Error alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Error Size in Megabyte" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("SizeCheck.TransactionLogWarningSizeMB", AutoFields.FieldType.number, "Warning Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Warning alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Warning Size for Transaction Log in Megabyte" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("SizeCheck.TransactionLogErrorSizeMB", AutoFields.FieldType.number, "Error Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Error alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Error Size for Transaction Log in Megabyte" }));

            // Nested repeat keyed "SizeCheck.SpecificSizeChecks"; a new entry starts with every
            // size threshold at 0 and empty text fields.
            var repeatJobs = new AutoFields.SchemaRepeat("SizeCheck.SpecificSizeChecks", "Specific Size Checks", "", RepeatSpecificSizeChecksSchema(), new SpecificSizeCheck { 
                ApplicationId = 0, DatabaseName = "", Description = "", 
                ErrorSizeMB = 0, WarningSizeMB = 0, TransactionLogErrorSizeMB=0, TransactionLogWarningSizeMB=0 });
            list.Add(repeatJobs);



            return list;
        }

        /// <summary>
        /// Item fields for one specific size check: a required database name, four required number
        /// thresholds and an optional description.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> RepeatSpecificSizeChecksSchema()
        {
            var list = new List<AutoFields.Interfaces.ISchema>();
            list.AddApplicationIdSchema();

            list.Add(new AutoFields.SchemaInputAttrMsgs("DatabaseName", AutoFields.FieldType.text, "Database Name", "The name of the specific database", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Database Name is requierd" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("WarningSizeMB", AutoFields.FieldType.number, "Warning Size in Megabyte", "The size of the database to trigger Warning alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Warning Size in Megabyte" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("ErrorSizeMB", AutoFields.FieldType.number, "Error Size in Megabyte", "The size of the database to trigger Error alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Error Size in Megabyte" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("TransactionLogWarningSizeMB", AutoFields.FieldType.number, "Warning Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Warning alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Warning Size for Transaction Log in Megabyte" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("TransactionLogErrorSizeMB", AutoFields.FieldType.number, "Error Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Error alert", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Error Size for Transaction Log in Megabyte" }));

            list.Add(new AutoFields.SchemaInput("Description", AutoFields.FieldType.text, "Description", "User friendly description for resource"));

            return list;



        }


        /// <summary>
        /// Unlike Job and SizeCheck, the Enabled checkbox here is a plain SchemaInput. The
        /// following fields are linked to "Backup.Enabled": the time spans and ApplicationId
        /// through AttrShowRequierdOnCheckbox, and the description through AttrShowOnCheckbox.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> GetBackup()
        {
            var list = new List<AutoFields.Interfaces.ISchema>()
            {
               new AutoFields.SchemaInput("Backup.Enabled", AutoFields.FieldType.checkbox, "Enable monitoring of SQL backups", "Check to enable")
            };

            // Passing an attribute replaces the default required attribute inside
            // AddApplicationIdSchema, which gives the key "Backup.ApplicationId".
            list.AddApplicationIdSchema("Backup", new AutoFields.AttrShowRequierdOnCheckbox("Backup.Enabled"));
            
            list.Add(new AutoFields.SchemaInputAttrMsgs("Backup.WarningTimeSpan", AutoFields.FieldType.text, "Warning Time Span", "The longest allowed timespan for warning on last backup in general format (days.HH:ii:ss)", new AutoFields.AttrShowRequierdOnCheckbox("Backup.Enabled"), new AutoFields.MsgsRequierd { required = "Warning Time Span" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("Backup.ErrorTimeSpan", AutoFields.FieldType.text, "Error Time Span", "The longest allowed timespan for error on last backup in general format (days.HH:ii:ss)", new AutoFields.AttrShowRequierdOnCheckbox("Backup.Enabled"), new AutoFields.MsgsRequierd { required = "Error Time Span" }));
            // Description uses AttrShowOnCheckbox with null messages, so no required message goes
            // with it.
            list.Add(new AutoFields.SchemaInputAttrMsgs("Backup.Description", AutoFields.FieldType.text, "Description", "User friendly description for resource", new AutoFields.AttrShowOnCheckbox("Backup.Enabled"), null));
            // Nested repeat keyed "Backup.SpecificBackups"; a new entry starts with empty
            // time-span strings, unlike specific jobs, which get preset spans.
            var repeatBackup = new AutoFields.SchemaRepeat("Backup.SpecificBackups", "Specific Backups", "", RepeatSpecificBackupsSchema(), new SpecificBackup { 
                ApplicationId = 0, DatabaseName = "", 
                Description = "", ErrorTimeSpan = "", WarningTimeSpan = "" });
            list.Add(repeatBackup);

            return list;
        }

        /// <summary>
        /// Item fields for one specific backup; every field except Description is marked always
        /// required rather than linked to a checkbox.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> RepeatSpecificBackupsSchema()
        {
            var list = new List<AutoFields.Interfaces.ISchema>();
            list.AddApplicationIdSchema();

            list.Add(new AutoFields.SchemaInputAttrMsgs("DatabaseName", AutoFields.FieldType.text, "Database Name", "The name of the specific database", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Database Name is requierd" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("WarningTimeSpan", AutoFields.FieldType.text, "Warning Time Span", "The longest allowed timespan for warning of this specific database format (days.HH:ii:ss)", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Warning Time Span" }));
            list.Add(new AutoFields.SchemaInputAttrMsgs("ErrorTimeSpan", AutoFields.FieldType.text, "Error Time Span", "The longest allowed timespan for error of this specific database format (days.HH:ii:ss)", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Error Time Span" }));
            list.Add(new AutoFields.SchemaInput("Description", AutoFields.FieldType.text, "Description", "User friendly description for resource"));
            return list;


        }

        /// <summary>
        /// Top-level settings with unprefixed keys: a required Environment text field and a Debug
        /// checkbox built with SchemaCheckbox rather than a checkbox-typed SchemaInput.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> GetSettings()
        {
            return new List<AutoFields.Interfaces.ISchema>
            {
                new AutoFields.SchemaInputAttrMsgs("Environment", AutoFields.FieldType.text, "Environment", 
                    "The Environment (Test/Prod/QA)", new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Environment is required" }),
                
                new AutoFields.SchemaCheckbox("Debug", "Debug", "Whether the agent should write debug information to the log file")
            };
        }

        /// <summary>
        /// Appends an ApplicationId number field to the list. For example, parrentObjectName "Job"
        /// gives pre "Job." and the key "Job.ApplicationId", while null gives "ApplicationId". The
        /// required message is the same whichever attribute is used.
        /// </summary>
        private static void AddApplicationIdSchema(this List<AutoFields.Interfaces.ISchema> schema, string parrentObjectName = null, AutoFields.Interfaces.IAttr otherAttrThanDefault = null)
        {
            var pre = string.Empty;
            // IsNullOrWhiteSpace means an empty or blank parent name also yields an unprefixed key
            // rather than one starting with a dot.
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
                pre = string.Format("{0}.", parrentObjectName);

            // A new AttrRequierd is created on each call, so no attribute instance is shared
            // between fields.
            if (otherAttrThanDefault == null)
                otherAttrThanDefault = new AutoFields.AttrRequierd { required = true };
            schema.Add(new AutoFields.SchemaInputAttrMsgs(pre+"ApplicationId", AutoFields.FieldType.number, "Application Id",
                "Enter the Id of an Application to assign an Application to the Resources",  otherAttrThanDefault,
                new AutoFields.MsgsRequierd { required = "Application Id is required" }
            ));
        }

        /// <summary>
        /// Two required text fields, Name and Value, for a list of named connection strings; the
        /// help text of Value gives an example connection string format.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> RepeatConnectionStringsSchema()
        {
            return new List<AutoFields.Interfaces.ISchema>
            {
                new AutoFields.SchemaInputAttrMsgs("Name", AutoFields.FieldType.text, "Name", 
                    "A unique name for this connection string...", new AutoFields.AttrRequierd { required = true }, 
                    new AutoFields.MsgsRequierd { required = "Unique name of connection string is required" }),

                new AutoFields.SchemaInputAttrMsgs("Value", AutoFields.FieldType.text, "Connection string", 
                    "The connection string to connect to the SQL server. Example: Data Source=servername;Initial Catalog=dbname;Integrated Security=SSPI", new AutoFields.AttrRequierd { required = true }, 
                    new AutoFields.MsgsRequierd { required = "The connection string is required" }),
             
            };
        }

        /// <summary>
        /// Item fields for one Application entry. Its ApplicationId is the number the other
        /// ApplicationId fields ask for when assigning an Application to a resource. The
        /// greater-than-zero rule appears only in the help text, and the attached attribute marks
        /// the field required.
        /// </summary>
        private static List<AutoFields.Interfaces.ISchema> RepeatApplicationsSchema()
        {
            return new List<AutoFields.Interfaces.ISchema>()
            {
                
                new AutoFields.SchemaInputAttrMsgs("ApplicationId", AutoFields.FieldType.number, "ApplicationId", "A unique Id, this number must be greater than 0 (zero)", 
                    new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Unique postive id for the Application" }),

                new AutoFields.SchemaInputAttrMsgs("Name", AutoFields.FieldType.text, "Name", "Name of the Application could be an INT number for integrations", 
                    new AutoFields.AttrRequierd { required = true }, new AutoFields.MsgsRequierd { required = "Unique name of the Application" }),

                new AutoFields.SchemaInput("Description", AutoFields.FieldType.textarea, "Description", "A short description about the Application"),
		     
                

            };
        }





        /// <summary>
        /// Extension used by GetSchema to append a top-level schema to the container's schema list,
        /// which must already be non-null.
        /// </summary>
        private static void AddSchema(this AutoFields.AutoFieldsContainer container, AutoFields.Interfaces.ISchema schema)
        {
            container.schema.Add(schema);
        }
    }
}
