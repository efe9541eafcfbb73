/*
 * Builds, as a JSON string, the description of an editing form for the SQL monitor agent's remote
 * configuration. The form holds repeating lists of SQL Server connections and Azure SQL databases,
 * a list of applications and the general settings, each on its own tab. GetSchema is the public
 * entry point. It calls private builders that each return one schema or a list of schemas and nest
 * them as repeat, then accordion, then fields plus further tabs that hold their own repeats. Field
 * keys are dotted property paths relative to the item being repeated, and each repeat is given a
 * sample model object with default values. Nothing is kept between calls: every call builds a
 * fresh tree and serializes it with Json.NET.
 */
namespace CYNOVIK.MonitorAgent.SQL.Helpers
{
    using System;
    using System.Collections.Generic;
    using CYNOVIK.MonitorAgent.SQL.Models;
    using CYNOVIK.MonitorAgent.SQL.Models.Settings;
    using VALRITO.Models.Generic.AutoFields;
    using VALRITO.Models.Generic.AutoFields.Attributes;
    using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Messages;
    using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Schemas;
    using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Types;

    using Newtonsoft.Json;
    using System.Data;

    /// <summary>
    /// Static holder whose private members include two extension methods, one on
    /// List&lt;ISchema&gt; and one on AutoFieldsContainer; because they are private, only code
    /// inside this class can call them.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Assembles the root container and returns it serialized, rebuilding the whole tree on
        /// every call. The four tabs are added in the order SQL Servers, Azure SQL Databases,
        /// Applications, Settings.
        /// </summary>
        public static string GetSchema()
        {
            var autoFieldContainer = new AutoFieldsContainer();
            // The select fields further down look up their option lists through expressions that
            // start with $AutoField.values, and this SqlStaticValues instance is the object
            // assigned to that values property.
            autoFieldContainer.values = new SqlStaticValues();
            // The schema list must exist before AddSchema, at the end of this method, appends the
            // tab container to it.
            autoFieldContainer.schema = new List<ISchema>();
            // The applications repeat is keyed Applications and uses the three fields from
            // RepeatApplicationsSchema. Its sample Application has id 0 and empty text. It is
            // built inline here instead of in a helper, but it is placed on a tab like the others.
            var repeater = new SchemaRepeat("Applications", "Applications", string.Empty, RepeatApplicationsSchema(), new CYNOVIK.Libraries.Contracts.DataContracts.Application { ApplicationId = 0, Name = string.Empty, Description = string.Empty });

            var container = new SchemaContainers(ContainerType.Tabs);
            container.AddSchemaInContainer("tabSQL", "SQL Servers", GetSqlConnections());
            container.AddSchemaInContainer("tabAzureSQLDatabases", "Azure SQL Databases", GetAzureSQLDatabases());
            container.AddSchemaInContainer("tabApplication", "Applications", repeater);
            container.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            autoFieldContainer.AddSchema(container);

            // Default JsonConvert settings turn the whole nested tree, including every sample
            // object handed to a repeat, into one JSON text.
            var json = JsonConvert.SerializeObject(autoFieldContainer);

            return json;
        }

        /// <summary>
        /// Returns one repeat keyed Connections. Its sample connection carries a filled-in Backup,
        /// Job, SSIS and SizeCheck object, which gives the dotted keys in the tab builders
        /// (Backup.Enabled, SizeCheck.WarningSizeMB and so on) a parent object to point into.
        /// </summary>
        private static ISchema GetSqlConnections()
        {
            var dummyConnection = new Connection();
            dummyConnection.Name = string.Empty;
            dummyConnection.Description = string.Empty;
            dummyConnection.ApplicationId = 0;
            // The sample connection string targets the local server with Windows authentication
            // and a 5-second connection timeout. The time span strings below use the
            // days.hours:minutes:seconds form, so 1.00:10:00 is one day and ten minutes, and
            // 2.00:10:00 is two days and ten minutes.
            dummyConnection.ConnectionString = "Server=localhost;Database=MSDB;Trusted_Connection=True;Connection Timeout=5";
            dummyConnection.Backup = new Backup
            {
                Enabled = true,
                ApplicationId = 0,
                Description = string.Empty,
                WarningTimeSpan = "1.00:10:00",
                ErrorTimeSpan = "2.00:10:00",
            };
            dummyConnection.Job = new CYNOVIK.MonitorAgent.SQL.Models.Settings.Job
            {
                Enabled = true,
                ApplicationId = 0,
                DurationWarning = 0,
                DurationError = 0,
                WarningTimeSpan = "1.00:10:00",
                ErrorTimeSpan = "2.00:10:00",
                UseCustomSqlStatementForConnection = false,
            };
            // SSIS starts switched off and, unlike the other feature objects, gets no
            // ApplicationId; GetSSIS likewise adds no application field.
            dummyConnection.SSIS = new SSIS
            {
                Enabled = false,
                DurationWarning = 0,
                DurationError = 0,
                WarningTimeSpan = "1.00:10:00",
                ErrorTimeSpan = "2.00:10:00",
            };
            dummyConnection.SizeCheck = new SizeCheck
            {
                Enabled = true,
                ApplicationId = 0,
                WarningSizeMB = 2000, // default 2 GB
                ErrorSizeMB = 4000, // default 4 GB
                TransactionLogWarningSizeMB = 1000, // default 1 GB
                TransactionLogErrorSizeMB = 2000, // default 2 GB
            };

            // The key Connections is the name that the accordion headers below reference as
            // $AutoField.this.Connections.
            var repeatSQLConnections = new SchemaRepeat("Connections", "SQL Servers", "The connections to SQL servers from where to collect information", RepeatConnectionsSchema(), dummyConnection);
            return repeatSQLConnections;
        }

        /// <summary>
        /// Builds the layout for one connection: four top-level fields, then a tab container with
        /// one tab per monitored feature, all wrapped in a single accordion. The accordion is
        /// returned inside a one-element list, because SchemaRepeat takes a list of schemas.
        /// </summary>
        private static List<ISchema> RepeatConnectionsSchema()
        {
            var schemas = new List<ISchema>();
            // Name and ConnectionString are required, and Description is a plain input with no
            // rule.
            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the connection.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Connection string name is required" }));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "Logical short description for the named connection string."));
            schemas.Add(new SchemaInputAttrMsgs("ConnectionString", FieldType.String, "Connection String", "The connection string used by the SQL monitor Agent for this named connection.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Connection string name is required" }));
            schemas.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.NumberInteger, "Application Id", "The application id.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Application Id is required." }));
            // Each tab receives either a list of fields or a single repeat; GetSqlStatements
            // returns one ISchema, and the other four builders return lists.
            var containerOverTypeConnection = new SchemaContainers(ContainerType.Tabs);
            containerOverTypeConnection.AddSchemaInContainer("tabBackups", "Backups", GetBackup());
            containerOverTypeConnection.AddSchemaInContainer("tabJobs", "Jobs", GetJob());
            containerOverTypeConnection.AddSchemaInContainer("tabSizeChecks", "Size checks", GetSizeCheck());
            containerOverTypeConnection.AddSchemaInContainer("tabSSIS", "SSIS", GetSSIS());
            containerOverTypeConnection.AddSchemaInContainer("tabSqlStatements", "SQL Statements", GetSqlStatements());
            schemas.Add(containerOverTypeConnection);

            var containerAccordionForSqlConnection = new SchemaContainers(ContainerType.Accordion);
            // The {{...}} placeholder points at Connections[$index].Name, the Name field of the
            // row at the current position, so a row whose Name is Prod would read Server: Prod.
            containerAccordionForSqlConnection.AddSchemaInContainer("accordionServer", "Server: {{$AutoField.this.Connections[$index].Name}}", schemas);
            var repeatSQLConnectionSchemas = new List<ISchema>();
            repeatSQLConnectionSchemas.Add(containerAccordionForSqlConnection);

            return repeatSQLConnectionSchemas;
        }

        /// <summary>
        /// Fields for the size-check tab: an enable flag, the application id and four required
        /// thresholds, all under the SizeCheck. prefix. These are followed by a nested repeat of
        /// per-database entries keyed SizeCheck.SpecificSizeChecks.
        /// </summary>
        private static List<ISchema> GetSizeCheck()
        {
            var schemas = new List<ISchema>();

            // The null attribute and message arguments leave this checkbox without the required
            // rule that the threshold fields carry.
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.Enabled", FieldType.Boolean, "Enable feature Monitoring database Size Check", "Enabled when checked", null, null));

            // Passing SizeCheck makes the helper write the key SizeCheck.ApplicationId, with the
            // default required attribute.
            schemas.AddApplicationIdSchema("SizeCheck");
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.WarningSizeMB", FieldType.NumberInteger, "Warning Size in Megabyte", "The size of the database to trigger Warning alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Size in Megabyte" }));
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.ErrorSizeMB", FieldType.NumberInteger, "Error Size in Megabyte", "The size of the database to trigger Error alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Size in Megabyte" }));
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.TransactionLogWarningSizeMB", FieldType.NumberInteger, "Warning Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Warning alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Size for Transaction Log in Megabyte" }));
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.TransactionLogErrorSizeMB", FieldType.NumberInteger, "Error Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Error alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Size for Transaction Log in Megabyte" }));
            
            // The row sample sets every threshold to 0, while the connection-level sample above
            // uses 2000, 4000, 1000 and 2000 MB.
            var dummySpecificSizeCheck = new SpecificSizeCheck
            {
                ApplicationId = 0,
                DatabaseName = string.Empty,
                Description = string.Empty,
                ErrorSizeMB = 0,
                WarningSizeMB = 0,
                TransactionLogErrorSizeMB = 0,
                TransactionLogWarningSizeMB = 0,
            };

            // Repeat of specific size checks
            var repeatSpecificSizeChecks = new SchemaRepeat("SizeCheck.SpecificSizeChecks", "Specific Size Checks", string.Empty, RepeatSpecificSizeChecksSchema(), dummySpecificSizeCheck);
            schemas.Add(repeatSpecificSizeChecks);
            return schemas;
        }

        /// <summary>
        /// Row fields for one specific size check. The keys carry no SizeCheck. prefix because they
        /// are relative to a row of SizeCheck.SpecificSizeChecks, and calling the helper without a
        /// parent yields the plain key ApplicationId.
        /// </summary>
        private static List<ISchema> RepeatSpecificSizeChecksSchema()
        {
            var schemas = new List<ISchema>();

            schemas.AddApplicationIdSchema();
            schemas.Add(new SchemaInputAttrMsgs("DatabaseName", FieldType.String, "Database Name", "The name of the specific database", new AttributeRequierd { required = true }, new MessageRequierd { required = "Database Name is required" }));
            schemas.Add(new SchemaInputAttrMsgs("WarningSizeMB", FieldType.NumberInteger, "Warning Size in Megabyte", "The size of the database to trigger Warning alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Size in Megabyte" }));
            schemas.Add(new SchemaInputAttrMsgs("ErrorSizeMB", FieldType.NumberInteger, "Error Size in Megabyte", "The size of the database to trigger Error alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Size in Megabyte" }));
            schemas.Add(new SchemaInputAttrMsgs("TransactionLogWarningSizeMB", FieldType.NumberInteger, "Warning Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Warning alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Size for Transaction Log in Megabyte" }));
            schemas.Add(new SchemaInputAttrMsgs("TransactionLogErrorSizeMB", FieldType.NumberInteger, "Error Size for Transaction Log in Megabyte", "The size of the transaction log to trigger Error alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Size for Transaction Log in Megabyte" }));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for resource"));
            var accordionContainerWithArtifactsTableRows = new SchemaContainers(ContainerType.Accordion);
            // This repeat sits inside a connection row, so the header reaches two levels:
            // $parent.$index selects the enclosing connection and $index the size-check row. For
            // example, the first check of the second server resolves to
            // Connections[1].SizeCheck.SpecificSizeChecks[0].DatabaseName.
            accordionContainerWithArtifactsTableRows.AddSchemaInContainer("accordionsSpecificSizeChecks", "Size Check: {{$AutoField.this.Connections[$parent.$index].SizeCheck.SpecificSizeChecks[$index].DatabaseName}}", schemas);
            var sizeCheckSchemas = new List<ISchema>();
            sizeCheckSchemas.Add(accordionContainerWithArtifactsTableRows);
            return sizeCheckSchemas;
        }

        /// <summary>
        /// Returns the SQL Statements tab as a single repeat keyed SqlStatements directly under the
        /// connection, with no feature prefix. Its sample statement uses a text command.
        /// </summary>
        private static ISchema GetSqlStatements()
        {
            var dummySpecificSqlStatement = new SqlStatement
            {
                ApplicationId = 0,
                Description = string.Empty,
                CommandType = CommandType.Text,
                DisplayName = string.Empty,
                ExecuteCommand = "\r\n\r\n\r\n", // Codemirror shows the ExecuteCommand label within the editor when the initial value is an empty string
            };

            var repeatSqlStatements = new SchemaRepeat("SqlStatements", "SQL Statements", string.Empty, RepeatSqlStatementsSchema(), dummySpecificSqlStatement);

            return repeatSqlStatements;
        }

        private static List<ISchema> RepeatSqlStatementsSchema()
        {
            var schemas = new List<ISchema>();

            schemas.AddApplicationIdSchema();
            schemas.Add(new SchemaInputAttrMsgs("DisplayName", FieldType.String, "Display Name", "The user friendly name of this resource as provided to end users within Monitor Views", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display Name is required" }));
            // Multiplying the key by 1 makes each option value a number, which lines up with
            // CommandType being a System.Data enum that Json.NET writes as a number by default.
            schemas.Add(new SchemaSelect("CommandType", "Command Type", "The type of SQL command", "(key*1) as value for (key,value) in $AutoField.values.ExecuteCommands"));
            // The last argument sets the editor mode for this field to sql.
            schemas.Add(new SchemaCodemirror("ExecuteCommand", "Execute Command", "The SQL command(s) to execute", "sql"));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for SQL Statement resource"));
            var containerAccordionTableRows = new SchemaContainers(ContainerType.Accordion);
            containerAccordionTableRows.AddSchemaInContainer("accordionsSqlStatements", "Sql Statement: {{$AutoField.this.Connections[$parent.$index].SqlStatements[$index].DisplayName}}", schemas);
            var schemasRepeatSqlStatements = new List<ISchema>();
            schemasRepeatSqlStatements.Add(containerAccordionTableRows);

            return schemasRepeatSqlStatements;
        }

        /// <summary>
        /// The Job tab follows the size-check pattern: an enable flag, Job.ApplicationId, required
        /// time spans and durations and a description. These are followed by a repeat of per-job
        /// entries under Job.SpecificJobs.
        /// </summary>
        private static List<ISchema> GetJob()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs("Job.Enabled", FieldType.Boolean, "Enable feature Monitoring of SQL Jobs", "Enabled when checked", null, null));

            schemas.AddApplicationIdSchema("Job");
            schemas.Add(new SchemaInputAttrMsgs("Job.WarningTimeSpan", FieldType.String, "Warning Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("Job.ErrorTimeSpan", FieldType.String, "Error Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("Job.DurationWarning", FieldType.String, "Duration Warning", "The longest allowed duration for SQL Job in seconds", new AttributeRequierd { required = true }, new MessageRequierd { required = "Duration Warning" }));
            schemas.Add(new SchemaInputAttrMsgs("Job.DurationError", FieldType.String, "Duration Error", "The longest allowed duration for SQL Job in seconds", new AttributeRequierd { required = true }, new MessageRequierd { required = "Duration Error" }));
            schemas.Add(new SchemaInput("Job.Description", FieldType.String, "Description", "User friendly description for resource"));
            
            // The job row sample seeds ErrorTimeSpan and WarningTimeSpan with 0.00:01:00 and
            // 0.00:00:30, which in days.hours:minutes:seconds form are one minute and thirty
            // seconds.
            var dummySpecificJob = new SpecificJob();
            dummySpecificJob.ApplicationId = 0;
            dummySpecificJob.Description = string.Empty;
            dummySpecificJob.ErrorTimeSpan = "0.00:01:00"; // 1 minute
            dummySpecificJob.WarningTimeSpan = "0.00:00:30"; // 30 seconds
            dummySpecificJob.DurationError = -1; // disabled
            dummySpecificJob.DurationWarning = -1; // disabled
            dummySpecificJob.ExpectedState = true; // default
            dummySpecificJob.JobName = string.Empty;

            // Repeat of specific jobs
            var repeatSpecificJobs = new SchemaRepeat("Job.SpecificJobs", "Specific Jobs", string.Empty, RepeatSpecificJobsSchema(), dummySpecificJob);
            schemas.Add(repeatSpecificJobs);
            return schemas;
        }

        /// <summary>
        /// Row fields for one specific job. Every key is relative to the row, so ExpectedState here
        /// is that row's own checkbox.
        /// </summary>
        private static List<ISchema> RepeatSpecificJobsSchema()
        {
            var schemas = new List<ISchema>();
            schemas.AddApplicationIdSchema();
            schemas.Add(new SchemaInputAttrMsgs("JobName", FieldType.String, "Job Name", "The name of the specific job.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Job Name is required" }));
            schemas.Add(new SchemaInput("ExpectedState", FieldType.Boolean, "Expected State Enabled", "Checked if the SQL job is expected to be enabled, otherwise disabled"));
            // The four limits use AttrShowRequierdOnCheckbox bound to the row-relative key
            // ExpectedState instead of the plain required attribute, so their rule follows that
            // row's checkbox. GetBackup uses the same attribute with the prefixed key
            // Backup.Enabled.
            schemas.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.String, "Warning Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Warning Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.String, "Error Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Error Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("DurationWarning", FieldType.String, "Duration Warning", "The longest allowed duration for SQL Job in seconds (set value -1 to disable this check)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Duration Warning" }));
            schemas.Add(new SchemaInputAttrMsgs("DurationError", FieldType.String, "Duration Error", "The longest allowed duration for SQL Job in seconds (set value -1 to disable this check)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Duration Error" }));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for resource"));
            var containerAccordionTableRows = new SchemaContainers(ContainerType.Accordion);
            // The header path works as in the size checks: $parent.$index picks the enclosing
            // connection and $index picks the job row, and the header shows JobName.
            containerAccordionTableRows.AddSchemaInContainer("accordionsSpecificJobs", "Job: {{$AutoField.this.Connections[$parent.$index].Job.SpecificJobs[$index].JobName}}", schemas);
            var specificJobSchemas = new List<ISchema>();
            specificJobSchemas.Add(containerAccordionTableRows);
            return specificJobSchemas;
        }

        /// <summary>
        /// The SSIS tab holds only the enable flag and a description; no nested repeat is attached
        /// here.
        /// </summary>
        private static List<ISchema> GetSSIS()
        {
            var schemas = new List<ISchema>();
            schemas.Add(new SchemaInputAttrMsgs("SSIS.Enabled", FieldType.Boolean, "Enable feature Monitoring of SSIS Packages", "Enabled when checked", null, null));
            schemas.Add(new SchemaInput("SSIS.Description", FieldType.String, "Description", "User friendly description for resource"));

            return schemas;
        }

        private static List<ISchema> RepeatSpecificSSISSchema()
        {
            var schemas = new List<ISchema>();
            schemas.AddApplicationIdSchema();
            schemas.Add(new SchemaInputAttrMsgs("SSISName", FieldType.String, "SSIS Package Name", "The name of the specific SSIS Package.", new AttributeRequierd { required = true }, new MessageRequierd { required = "SSIS Name is required" }));
            schemas.Add(new SchemaInput("ExpectedState", FieldType.Boolean, "Expected State Enabled", "Checked if the SQL SSIS Package is expected to be enabled, otherwise disabled"));
            schemas.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.String, "Warning Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Warning Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.String, "Error Time Span", "The longest allowed timespan for last run (days.hours:minutes:seconds)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Error Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("DurationWarning", FieldType.String, "Duration Warning", "The longest allowed duration for SQL SSIS in seconds (set value -1 to disable this check)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Duration Warning" }));
            schemas.Add(new SchemaInputAttrMsgs("DurationError", FieldType.String, "Duration Error", "The longest allowed duration for SQL SSIS in seconds (set value -1 to disable this check)", new AttrShowRequierdOnCheckbox("ExpectedState"), new MessageRequierd { required = "Duration Error" }));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for resource"));
            var containerAccordionTableRows = new SchemaContainers(ContainerType.Accordion);
            containerAccordionTableRows.AddSchemaInContainer("accordionsSpecificSSISs", "SSIS: {{$AutoField.this.Connections[$parent.$index].SSIS.SpecificSSISs[$index].SSISName}}", schemas);
            var specificSSISSchemas = new List<ISchema>();
            specificSSISSchemas.Add(containerAccordionTableRows);
            return specificSSISSchemas;
        }

        /// <summary>
        /// Builds the Azure SQL Databases repeat in the same way as the SQL Server one, but with
        /// only size-check and statement tabs. The sample has an empty connection string, and its
        /// size check has no application id.
        /// </summary>
        private static ISchema GetAzureSQLDatabases()
        {
            var dummyConnection = new AzureSqlDatabase();
            dummyConnection.Name = string.Empty;
            dummyConnection.Description = string.Empty;
            dummyConnection.ApplicationId = 0;
            dummyConnection.ConnectionString = string.Empty;

            // Under Percent evaluation the sample limits are 80 for warning and 90 for error, so
            // the warning limit is the lower of the two.
            dummyConnection.SizeCheck = new AzureSqlSizeCheck
            {
                Enabled = true,
                SizeEvaluationType = SizeEvaluationType.Percent,
                WarningSize = 80,
                ErrorSize = 90
            };

            // The key AzureSqlDatabases is what the accordion headers below reference as
            // $AutoField.this.AzureSqlDatabases.
            var repeatSQLConnections = new SchemaRepeat("AzureSqlDatabases", "Azure SQL Databases", "The connections to Azure SQL databases from where to collect information", RepeatAzureSqlDatabasesSchema(), dummyConnection);
            return repeatSQLConnections;
        }

        /// <summary>
        /// Uses the same four top-level fields as a SQL Server connection, then two tabs, all
        /// wrapped in one accordion whose header shows the database row's Name.
        /// </summary>
        private static List<ISchema> RepeatAzureSqlDatabasesSchema()
        {
            var schemas = new List<ISchema>();
            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the connection.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Connection string name is required" }));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "Logical short description for the named connection string."));
            schemas.Add(new SchemaInputAttrMsgs("ConnectionString", FieldType.String, "Connection String", "The connection string used by the SQL monitor Agent for this named connection.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Connection string name is required" }));
            schemas.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.NumberInteger, "Application Id", "The application id.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Application Id is required." }));

            var containerOverTypeConnection = new SchemaContainers(ContainerType.Tabs);
            containerOverTypeConnection.AddSchemaInContainer("tabAzureSizeChecks", "Size checks", GetAzureSqlDatabaseSizeCheck());
            containerOverTypeConnection.AddSchemaInContainer("tabAzureSqlStatements", "SQL Statements", GetAzureSqlDatabaseSqlStatements());
            schemas.Add(containerOverTypeConnection);

            var containerAccordionForSqlConnection = new SchemaContainers(ContainerType.Accordion);
            containerAccordionForSqlConnection.AddSchemaInContainer("accordionServer", "Server: {{$AutoField.this.AzureSqlDatabases[$index].Name}}", schemas);
            var repeatSQLConnectionSchemas = new List<ISchema>();
            repeatSQLConnectionSchemas.Add(containerAccordionForSqlConnection);

            return repeatSQLConnectionSchemas;
        }

        private static List<ISchema> GetAzureSqlDatabaseSizeCheck()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.Enabled", FieldType.Boolean, "Enable feature Monitoring for database Size Check", "Enabled when checked", null, null));
            // The evaluation-type options come from $AutoField.values.SizeEvaluationType with
            // (key*1), giving numeric values as the CommandType select does.
            schemas.Add(new SchemaSelect("SizeCheck.SizeEvaluationType", "Size Evaluation Type", "The type of evaluation to use for the size check", "(key*1) as value for (key,value) in $AutoField.values.SizeEvaluationType"));            
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.WarningSize", FieldType.NumberInteger, "Warning Size", "The size when the database to trigger Warning alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Size" }));
            schemas.Add(new SchemaInputAttrMsgs("SizeCheck.ErrorSize", FieldType.NumberInteger, "Error Size", "The size when the database to trigger Error alert", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Size" }));
            schemas.Add(new SchemaInput("SizeCheck.Description", FieldType.String, "Description", "Short description for the size check."));

            return schemas;
        }

        /// <summary>
        /// Azure statements reuse the key SqlStatements. The two do not collide because each key is
        /// relative to a different repeat, Connections or AzureSqlDatabases.
        /// </summary>
        private static ISchema GetAzureSqlDatabaseSqlStatements()
        {
            var dummySpecificSqlStatement = new SqlStatement
            {
                ApplicationId = 0,
                Description = string.Empty,
                CommandType = CommandType.Text,
                DisplayName = string.Empty,
                ExecuteCommand = string.Empty,
            };

            var repeatSqlStatements = new SchemaRepeat("SqlStatements", "SQL Statements", string.Empty, RepeatAzureSqlDatabaseStatementsSchema(), dummySpecificSqlStatement);

            return repeatSqlStatements;
        }

        private static List<ISchema> RepeatAzureSqlDatabaseStatementsSchema()
        {
            var schemas = new List<ISchema>();

            schemas.AddApplicationIdSchema();
            schemas.Add(new SchemaInputAttrMsgs("DisplayName", FieldType.String, "Display Name", "The user friendly name of this resource as provided to end users within Monitor Views", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display Name is required" }));
            schemas.Add(new SchemaSelect("CommandType", "Command Type", "The type of SQL command", "(key*1) as value for (key,value) in $AutoField.values.ExecuteCommands"));
            schemas.Add(new SchemaCodemirror("ExecuteCommand", "Execute Command", "The SQL command(s) to execute", "sql"));
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for SQL Statement resource"));
            var containerAccordionTableRows = new SchemaContainers(ContainerType.Accordion);
            // The header reaches through AzureSqlDatabases instead of Connections, because this
            // repeat sits inside an Azure database row.
            containerAccordionTableRows.AddSchemaInContainer("accordionsSqlStatements", "Sql Statement: {{$AutoField.this.AzureSqlDatabases[$parent.$index].SqlStatements[$index].DisplayName}}", schemas);
            var schemasRepeatSqlStatements = new List<ISchema>();
            schemasRepeatSqlStatements.Add(containerAccordionTableRows);

            return schemasRepeatSqlStatements;
        }

        /// <summary>
        /// Backup tab: an enable flag, then the application id, time spans and description tied to
        /// Backup.Enabled, and a repeat of per-database backup limits under Backup.SpecificBackups.
        /// </summary>
        private static List<ISchema> GetBackup()
        {
            var schemas = new List<ISchema>();

            // Backup.Enabled uses SchemaInput with no attribute arguments, whereas the Job and
            // SizeCheck flags go through SchemaInputAttrMsgs with nulls.
            schemas.Add(new SchemaInput("Backup.Enabled", FieldType.Boolean, "Enable feature Monitoring of SQL Backups", "Enabled when checked"));

            // The second argument replaces the helper's default required attribute, so
            // Backup.ApplicationId is bound to the Backup.Enabled checkbox like the time spans
            // below.
            schemas.AddApplicationIdSchema("Backup", new AttrShowRequierdOnCheckbox("Backup.Enabled"));
            schemas.Add(new SchemaInputAttrMsgs("Backup.WarningTimeSpan", FieldType.String, "Warning Time Span", "The longest allowed timespan for warning on last backup in general format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttrShowRequierdOnCheckbox("Backup.Enabled"), new MessageRequierd { required = "Warning Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("Backup.ErrorTimeSpan", FieldType.String, "Error Time Span", "The longest allowed timespan for error on last backup in general format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttrShowRequierdOnCheckbox("Backup.Enabled"), new MessageRequierd { required = "Error Time Span" }));
            // The description is tied to the same checkbox through AttributeShowOnCheckbox and
            // gets a null message argument, unlike the required-style fields above.
            schemas.Add(new SchemaInputAttrMsgs("Backup.Description", FieldType.String, "Description", "User friendly description for resource", new AttributeShowOnCheckbox("Backup.Enabled"), null));

            // Specific Backups
            var dummySpecificBackups = new SpecificBackup();
            // Both time spans in the row sample start as empty strings, and the row fields for
            // them carry the plain required attribute, not the checkbox-bound one.
            dummySpecificBackups.ApplicationId = 0;
            dummySpecificBackups.DatabaseName = string.Empty;
            dummySpecificBackups.Description = string.Empty;
            dummySpecificBackups.ErrorTimeSpan = string.Empty;
            dummySpecificBackups.WarningTimeSpan = string.Empty;

            var repeatSpecificBackups = new SchemaRepeat("Backup.SpecificBackups", "Specific Backups", string.Empty, RepeatSpecificBackupsSchema(), dummySpecificBackups);
            schemas.Add(repeatSpecificBackups);

            return schemas;
        }

        /// <summary>
        /// Row fields for one specific backup. The header template picks the enclosing connection
        /// by $parent.$index and the backup row by $index, and shows DatabaseName.
        /// </summary>
        private static List<ISchema> RepeatSpecificBackupsSchema()
        {
            var schemas = new List<ISchema>();

            schemas.AddApplicationIdSchema();
            schemas.Add(new SchemaInputAttrMsgs("DatabaseName", FieldType.String, "Database Name", "The name of the specific database", new AttributeRequierd { required = true }, new MessageRequierd { required = "Database Name is required" }));
            schemas.Add(new SchemaInputAttrMsgs("WarningTimeSpan", FieldType.String, "Warning Time Span", "The longest allowed timespan for warning of this specific database format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Warning Time Span" }));
            schemas.Add(new SchemaInputAttrMsgs("ErrorTimeSpan", FieldType.String, "Error Time Span", "The longest allowed timespan for error of this specific database format (days.hours:minutes:seconds e.g 7.12:30:59)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Error Time Span" }));
            
            schemas.Add(new SchemaInput("Description", FieldType.String, "Description", "User friendly description for resource"));
            var containerAccordionTableRows = new SchemaContainers(ContainerType.Accordion);
            containerAccordionTableRows.AddSchemaInContainer("accordionsSpecificBackups", "Backup: {{$AutoField.this.Connections[$parent.$index].Backup.SpecificBackups[$index].DatabaseName}}", schemas);
            var schemasRepeatSpecificJobBackups = new List<ISchema>();
            schemasRepeatSpecificJobBackups.Add(containerAccordionTableRows);

            return schemasRepeatSpecificJobBackups;
        }

        /// <summary>
        /// The Settings fields sit at the top level of the configuration, so their keys carry no
        /// prefix.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var schemas = new List<ISchema>();

            schemas.Add(new SchemaInputAttrMsgs("Environment", FieldType.String, "Environment", "The Environment (Test/Prod/QA)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Environment is required" }));
            schemas.Add(new SchemaCheckbox("Debug", "Debug", "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));
            // Unlike the numeric selects, this one uses (key) unchanged, so the culture option key
            // itself becomes the value.
            schemas.Add(new SchemaSelect("CultureInfo", "Culture Information", "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times", "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));
            return schemas;
        }

        /// <summary>
        /// Appends an application id field keyed parent.ApplicationId, or plain ApplicationId when
        /// no parent is given. For example, Job gives Job.ApplicationId, and null or whitespace
        /// gives ApplicationId. The field is required unless the caller supplies another attribute,
        /// and the message is the same either way.
        /// </summary>
        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null, IAttribute otherAttrThanDefault = null)
        {
            var obj = string.Empty;
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                obj = string.Format("{0}.", parrentObjectName);
            }

            // A new default attribute is created on each call, so fields never share one attribute
            // instance.
            if (otherAttrThanDefault == null)
            {
                otherAttrThanDefault = new AttributeRequierd { required = true };
            }

            schema.Add(new SchemaInputAttrMsgs(obj + "ApplicationId", FieldType.NumberInteger, "Application Id", "Enter the Id of an Application to assign an Application to the Resources", otherAttrThanDefault, new MessageRequierd { required = "Application Id is required" }));
        }

        private static List<ISchema> RepeatConnectionStringsSchema()
        {
            var schemas = new List<ISchema>();
            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "A unique name for this connection string...", new AttributeRequierd { required = true }, new MessageRequierd { required = "Unique name of connection string is required" }));
            schemas.Add(new SchemaInputAttrMsgs("Value", FieldType.String, "Connection string", "The connection string to connect to the SQL server. Example: Data Source=ServerName;Initial Catalog=DatabaseName;Integrated Security=SSPI", new AttributeRequierd { required = true }, new MessageRequierd { required = "The connection string is required" }));
            return schemas;
        }

        /// <summary>
        /// Fields for one application row: a required integer id, a required name and a multi-line
        /// description.
        /// </summary>
        private static List<ISchema> RepeatApplicationsSchema()
        {
            var schemas = new List<ISchema>();
            schemas.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.NumberInteger, "ApplicationId", "A unique Id, this number must be greater than 0 (zero)", new AttributeRequierd { required = true }, new MessageRequierd { required = "Unique positive id (integer) for the Application" }));
            schemas.Add(new SchemaInputAttrMsgs("Name", FieldType.String, "Name", "Name of the Application", new AttributeRequierd { required = true }, new MessageRequierd { required = "Enter a unique name for the Application" }));
            schemas.Add(new SchemaInput("Description", FieldType.Textarea, "Description", "A short user friendly description about the Application"));
            return schemas;
        }

        /// <summary>
        /// Appends to the container's schema list; GetSchema assigns that list before its one call
        /// here.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

    }
}
