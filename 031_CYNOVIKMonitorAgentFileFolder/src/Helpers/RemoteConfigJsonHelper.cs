/*
 * Builds, as a JSON string, the form description that a remote configuration client uses to edit
 * the file and folder monitor agent's settings. GetSchema is the only public entry point. It
 * assembles a tab strip with repeatable lists for local folders, SFTP, FTP/FTPS, NFS, applications
 * and categories, adds a settings tab, and serializes the result with Json.NET. Each private
 * builder returns a list of schema entries, and the caller places that list in a tab, an accordion
 * or a repeat. Shared fragments such as the size filter, the exclude-child-folders list and the
 * application id field are built anew on every call. Field keys and the header template
 * expressions must match the configuration model's property names and the repeat keys.
 */
using System.Collections.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Models.Generic.AutoFields.Attributes;
using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
using VALRITO.Models.Generic.AutoFields.Messages;
using VALRITO.Models.Generic.AutoFields.Schemas;
using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
using VALRITO.Models.Generic.AutoFields.Types;
using VALRITO.Models.Generic.Base.Windows;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using Newtonsoft.Json;
using NFSLibrary;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    /// <summary>
    /// Static class with no fields, so each GetSchema call builds a new object graph and calls
    /// share no state.
    /// </summary>
    public static class RemoteConfigJsonHelper
    {
        /// <summary>
        /// Builds the whole form and returns it serialized. The order of steps matters:
        /// container.schema is assigned before AddSchema appends to it, and tabs are added in
        /// display order, so Paths comes first and Settings last, seven tabs in all.
        /// </summary>
        public static string GetSchema()
        {
            var container = new AutoFieldsContainer();

            // The select fields below read their option lists by name under $AutoField.values, for
            // example CultureInfoList, NfsVersionList, EncryptionModeList and TimeEvaluationType.
            container.values = new FileFolderStaticValues();

            // Must be assigned here, because the AddSchema extension at the end only appends to
            // this list.
            container.schema = new List<ISchema>();

            // Top-level tab strip. Each SchemaRepeat below takes a key, a title, a help text, the
            // per-item fields and a default object. For every location kind the default time spans
            // 0.00:10:00 and 0.00:20:00 use the days.hours:minutes:seconds form, meaning 10
            // minutes before a warning and 20 before an error.
            var tabs = new SchemaContainers(ContainerType.Tabs);

            //Files and Folders
            var schemaPaths = new SchemaRepeat("Folders", "Folder",
                "Folders are the places the Agent are looking for files",
                RepeatLocalLocationsSchema(), new FolderConfiguration
                {
                    ApplicationId = 0,
                    CategoryId = 0,
                    Enabled = true,
                    Name = string.Empty,
                    Description = string.Empty,
                    WarningTimeSpan = "0.00:10:00",
                    ErrorTimeSpan = "0.00:20:00",
                    Filter = string.Empty,
                    Folder = @"C:\temp",
                    IncludeChildFolders = false,
                    ReturnAllFileNames = false,
                    ExcludeChildFolders = new List<ExcludeChildFolder>(),
                    TimeEvaluationType = TimeEvaluationType.Created,
                    Impersonation = new Impersonation
                    {
                        Enabled = false,
                        DomainUser = (DomainUser)"",
                        Password = ""
                    }
                });

            // The key SSHLocations must stay equal to the path in the accordion header built by
            // RepeatSSHLocationsSchema. Otherwise that header expression reads a list that does
            // not exist. The default port 22 lies inside the 1 to 65535 range that builder sets.
            var schemaSsh = new SchemaRepeat("SSHLocations", "SFTP (SSH)",
                "SFTP are the places the Agent are looking for files",
                RepeatSSHLocationsSchema(), new SshLocationConfiguration
                {
                    ApplicationId = 0,
                    Description = string.Empty,
                    Enabled = true,
                    Name = string.Empty,
                    WarningTimeSpan = "0.00:10:00",
                    ErrorTimeSpan = "0.00:20:00",
                    Filter = string.Empty,
                    Folder = "/",
                    IncludeChildFolders = false,
                    ExcludeChildFolders = new List<ExcludeChildFolder>(),
                    Host = "localhost",
                    Port = 22,
                    Username = "",
                    Password = ""
                });

            // Same shape as the SFTP repeat, with default port 21. The key FTPLocations pairs with
            // the header expression in RepeatFTPLocationsSchema.
            var schemaFtp = new SchemaRepeat("FTPLocations", "FTP/FTPS",
                "FTP are the places the Agent are looking for files",
                RepeatFTPLocationsSchema(), new FtpLocationConfiguration
                {
                    ApplicationId = 0,
                    Description = string.Empty,
                    Enabled = true,
                    Name = string.Empty,
                    WarningTimeSpan = "0.00:10:00",
                    ErrorTimeSpan = "0.00:20:00",
                    Filter = string.Empty,
                    Folder = "/",
                    IncludeChildFolders = false,
                    ExcludeChildFolders = new List<ExcludeChildFolder>(),
                    Host = "localhost",
                    Port = 21,
                    Username = "",
                    Password = ""
                });

            // The NFS default has no Port or password. It sets UsePrivilegedPorts, zero user and
            // group ids, ASCII encoding, NFSv2 from NFSLibrary, and creation time as the basis for
            // a file's age. Version, Encoding and TimeEvaluationType are enums chosen through
            // selects that multiply the option key by 1, so a numeric value is stored.
            var schemaNfs = new SchemaRepeat("NFSLocations", "NFS",
                "NFS are the places the Agent are looking for files",
                RepeatNFSLocationsSchema(), new NfsLocationConfiguration
                {
                    ApplicationId = 0,
                    Description = string.Empty,
                    Enabled = true,
                    Name = string.Empty,
                    WarningTimeSpan = "0.00:10:00",
                    ErrorTimeSpan = "0.00:20:00",
                    Filter = string.Empty,
                    Folder = "/",
                    IncludeChildFolders = false,
                    ExcludeChildFolders = new List<ExcludeChildFolder>(),
                    Host = "localhost",
                    UsePrivilegedPorts = true,
                    UserId = 0,
                    GroupId = 0,
                    Encoding = NfsEncoding.ASCII,
                    Version = NFSClient.NFSVersion.NFSv2,
                    TimeEvaluationType = TimeEvaluationType.Created
                });

            //Integration
            var schemaApplication = new SchemaRepeat("Applications", "Applications",
                "Applications make it easier to separate folders could for example be name integrations",
                RepeatApplicationsSchema(), new Application
                {
                    ApplicationId = -1,
                    Name = string.Empty,
                    Description = string.Empty,
                });

            // Applications and categories default to id -1, not the 0 used in the location
            // defaults. The ApplicationId and CategoryId fields on locations are plain number
            // inputs, not selects bound to these two lists.
            var schemaCategory = new SchemaRepeat("Categories", "Categories",
                "Categories make it easier to separate folders could for example be the purpose of the folder In/Out/Shared",
                RepeatCategoriesSchema(), new Category
                {
                    CategoryId = -1,
                    Name = string.Empty,
                    Description = string.Empty,
                });

            // Each call adds one tab: an id, the visible title, and the schema shown inside it.
            tabs.AddSchemaInContainer("tabPaths", "Paths", schemaPaths);
            tabs.AddSchemaInContainer("tabSSH", "SFTP (SSH)", schemaSsh);
            tabs.AddSchemaInContainer("tabFTP", "FTP/FTPS", schemaFtp);
            tabs.AddSchemaInContainer("tabNFS", "NFS", schemaNfs);
            // These two tabs edit the application and category lists. Location entries hold
            // matching ids but are not linked to these lists by the form.
            tabs.AddSchemaInContainer("tabApplication", "Applications", schemaApplication);
            tabs.AddSchemaInContainer("tabCategory", "Categories", schemaCategory);

            //Settings
            tabs.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            // Uses the private extension below, so this tab strip is the only top-level entry in
            // container.schema.
            container.AddSchema(tabs);

            // No serializer settings are passed, so the JSON shape comes from the container and
            // schema classes as Json.NET sees them.
            return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// Fields of the Settings tab. They sit at the root of the configuration, not inside a
        /// repeat, and only Environment is marked required.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var schemaPortList = new List<ISchema>();

            // The required attribute and its message are passed together. A field added with plain
            // SchemaInput carries neither.
            schemaPortList.Add(new SchemaInputAttrMsgs("Environment", FieldType.Text, "Environment",
                "The Environment (Test/Prod/QA)", new AttributeRequierd { required = true },
                new MessageRequierd { required = "Environment is required" }));

            // SchemaCheckbox takes only key, title and help text, with no attribute or message.
            schemaPortList.Add(new SchemaCheckbox("Debug", "Debug",
                "When enabled, the agent will write detailed debug information to the local log file. This option is disabled by default"));

            // Unlike the other selects, this expression uses key without *1, so the chosen culture
            // key is kept as is and not turned into a number.
            schemaPortList.Add(new SchemaSelect("CultureInfo", "Culture Information",
                "Gets or sets the culture information that defines the culturally appropriate format of displaying dates and times",
                "(key) as value for (key,value) in $AutoField.values.CultureInfoList"));

            return schemaPortList;
        }

        /// <summary>
        /// Field list for one SFTP entry, wrapped in a single accordion so each repeated item
        /// renders as one collapsible panel. Host, port, username, password and folder are all
        /// required.
        /// </summary>
        private static List<ISchema> RepeatSSHLocationsSchema()
        {
            var containerCheckPortsSchema = new SchemaContainers(ContainerType.Accordion);

            // Enabled comes first, and the accordion header reads it to decide whether to show the
            // disabled icon.
            var schemaCheckPortsList = new List<ISchema> {new SchemaInput("Enabled", FieldType.Checkbox, "Enabled", "When disabled this resource will be excluded")};


            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Display name", "A user friendly name for the folder", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display name is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Host", FieldType.Text, "Host", "The server address. DNS name or IP-address", new AttributeRequierd { required = true }, new MessageRequierd { required = "Host is required" }));

            // AttributeRequierdMaxMin carries bounds 1 to 65535, the span of valid TCP port
            // numbers, so 0 or 65536 is out of range.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Port", FieldType.Number, "Port", "Port used to connect", new AttributeRequierdMaxMin { required = true, min = 1, max = 65535 }, new MessageRequierd { required = "Port is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Username", FieldType.Text, "Username", "The username for the connection", new AttributeRequierd { required = true }, new MessageRequierd { required = "User is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "The password for the account.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Password is required" }));


            // The folder is given as a path on the remote server, and it is required.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Folder", FieldType.Text, "Folder", "The folder to monitor. Provide a valid location reachable for the file monitor agent",
                        new AttributeRequierd { required = true }, new MessageRequierd { required = "Folder is required" }));


            // Adds a required ApplicationId number field. No parent name is passed, so the key is
            // plain ApplicationId. Only local folders also get a CategoryId field.
            AddApplicationIdSchema(schemaCheckPortsList);

            schemaCheckPortsList.Add(new SchemaInput("Description", FieldType.TextArea, "Description for the monitored Folder", ""));

            // Entered as free text in the same days.hours:minutes:seconds form as the defaults.
            // The field has no format attribute attached.
            schemaCheckPortsList.Add(new SchemaInput("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaCheckPortsList.Add(new SchemaInput("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaCheckPortsList.Add(new SchemaInput("Filter", FieldType.Text, "Filter", "RegEx format to only get a specific type of files"));

            // Appends three fields: the FilterSizeEnabled checkbox and the max and min byte limits
            // that depend on it.
            schemaCheckPortsList.AddRange(GetSizeFilter());

            schemaCheckPortsList.Add(new SchemaCheckbox("IncludeChildFolders", "Include child folders", "Enable this option to include all sub folders. Individual child folders can be excluded in the 'Exclude child folders' list"));

            // A repeat nested inside each SFTP item. Each excluded child folder is one entry with
            // a required Name, and a new entry starts with an empty name.
            var schemaExlcudeChildFolders = new SchemaRepeat("ExcludeChildFolders", "Exclude child folders",
                "To exclude child folders, this will only be used if Include child folders is checked",
                RepeatExcludeChildFoldersSchema(), new ExcludeChildFolder
                {
                    Name = string.Empty,
                });

            schemaCheckPortsList.Add(schemaExlcudeChildFolders);

            // The header is a template expression. It shows the item's Name through
            // SSHLocations[$index] and adds a ban icon only while Enabled is false.
            containerCheckPortsSchema.AddSchemaInContainer("accordionSsh",
                "SFTP: {{$AutoField.this.SSHLocations[$index].Name}} <i ng-show=\"!$AutoField.this.SSHLocations[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>",
                schemaCheckPortsList);

            // Returns a one-element list, so the repeat receives the accordion, not the bare
            // fields.
            var schemaCheckPortsListItems = new List<ISchema> { containerCheckPortsSchema };

            return schemaCheckPortsListItems;
        }

        /// <summary>
        /// NFS entries have no port and no username and password pair. Access is described by
        /// optional Unix ids, optional Windows impersonation, the protocol version and the text
        /// encoding.
        /// </summary>
        private static List<ISchema> RepeatNFSLocationsSchema()
        {
            var containerCheckPortsSchema = new SchemaContainers(ContainerType.Accordion);

            var schemaCheckPortsList = new List<ISchema> { new SchemaInput("Enabled", FieldType.Checkbox, "Enabled", "When disabled this resource will be excluded") };


            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Display name", "A user friendly name for the folder", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display name is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Host", FieldType.Text, "Host", "The NFS server address. DNS name or IP-address", new AttributeRequierd { required = true }, new MessageRequierd { required = "Host is required" }));

            // GroupId and UserId name this checkbox by the string UseIdEnabled, so renaming its
            // key means changing both strings below as well.
            schemaCheckPortsList.Add(new SchemaInput("UseIdEnabled", FieldType.Checkbox, "Use Group and User Id", "If to use Unix group and user id to connect"));

            // The bounds span the full int range, int.MinValue to int.MaxValue, so any 32-bit
            // value is accepted. Showing and requiring the field depend on UseIdEnabled.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("GroupId", FieldType.Number, "Group Id", "Group Id used to connect", new AttrShowRequierdMaxMinOnCheckbox("UseIdEnabled", max: int.MaxValue, min: int.MinValue), new MessageRequierd { required = "GroupId is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("UserId", FieldType.Number, "User Id", "User Id used to connect", new AttrShowRequierdMaxMinOnCheckbox("UseIdEnabled", max: int.MaxValue, min: int.MinValue), new MessageRequierd { required = "UserId is required" }));

            // Dotted keys address the Impersonation object nested in the entry. The two fields
            // below name this checkbox by the same dotted string.
            schemaCheckPortsList.Add(new SchemaInput("Impersonation.Enabled", FieldType.Checkbox, "Use Windows authentication", "Check to use a Windows account to authenticate"));

            // The C# escape DOMAIN\\User yields a single backslash, so the hint reads DOMAIN\User.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Impersonation.DomainUser", FieldType.Text, "Domain User", "Format: DOMAIN\\User", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Domain User is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Impersonation.Password", FieldType.Password, "Password", "The password for the account", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Password is required" }));

            // Options come from NfsVersionList. The *1 turns the selected key into a number before
            // it is stored.
            schemaCheckPortsList.Add(new SchemaSelect("Version", "Version for the NFS", "The version used to connect", "(key*1) as value for (key,value) in $AutoField.values.NfsVersionList"));

            // Same numeric coercion, with options read from NfsEncodingList.
            schemaCheckPortsList.Add(new SchemaSelect("Encoding", "Encoding for the NFS", "The encoding used to connect", "(key*1) as value for (key,value) in $AutoField.values.NfsEncodingList"));


            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Folder", FieldType.Text, "Folder", "The NFS folder to monitor. Provide a valid NFS location reachable for the file monitor agent",
                        new AttributeRequierd { required = true }, new MessageRequierd { required = "Folder is required" }));


            // Plain ApplicationId key, as for SFTP and FTP. NFS entries get no CategoryId.
            AddApplicationIdSchema(schemaCheckPortsList);

            schemaCheckPortsList.Add(new SchemaInput("Description", FieldType.TextArea, "Description for the monitored Folder", ""));

            schemaCheckPortsList.Add(new SchemaInput("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaCheckPortsList.Add(new SchemaInput("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            // Only local folders and NFS entries offer TimeEvaluationType. SFTP and FTP entries
            // have no such field.
            schemaCheckPortsList.Add(new SchemaSelect("TimeEvaluationType", "Time evaluation type", "The type of time property used to evaluate the age of the file", "(key*1) as value for (key,value) in $AutoField.values.TimeEvaluationType"));

            schemaCheckPortsList.Add(new SchemaInput("Filter", FieldType.Text, "Filter", "RegEx format to only get a specific type of files"));

            schemaCheckPortsList.AddRange(GetSizeFilter());

            schemaCheckPortsList.Add(new SchemaCheckbox("IncludeChildFolders", "Include child folders", "Enable this option to include all sub folders. Individual child folders can be excluded in the 'Exclude child folders' list"));

            // The same nested exclude-child-folders repeat, built anew for this list.
            var schemaExlcudeChildFolders = new SchemaRepeat("ExcludeChildFolders", "Exclude child folders",
                "To exclude child folders, this will only be used if Include child folders is checked",
                RepeatExcludeChildFoldersSchema(), new ExcludeChildFolder
                {
                    Name = string.Empty,
                });

            schemaCheckPortsList.Add(schemaExlcudeChildFolders);

            // The header reads NFSLocations[$index], so it must track the NFSLocations key given
            // to the NFS repeat in GetSchema.
            containerCheckPortsSchema.AddSchemaInContainer("accordionNfs",
                "NFS: {{$AutoField.this.NFSLocations[$index].Name}} <i ng-show=\"!$AutoField.this.NFSLocations[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>",
                schemaCheckPortsList);

            var schemaCheckPortsListItems = new List<ISchema> { containerCheckPortsSchema };

            return schemaCheckPortsListItems;
        }

        /// <summary>
        /// FTP/FTPS entry. It has the same required connection fields as SFTP, plus selects for
        /// encryption mode and data connection type.
        /// </summary>
        private static List<ISchema> RepeatFTPLocationsSchema()
        {
            var containerCheckPortsSchema = new SchemaContainers(ContainerType.Accordion);

            var schemaCheckPortsList = new List<ISchema> { new SchemaInput("Enabled", FieldType.Checkbox, "Enabled", "When disabled this resource will be excluded") };


            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Display name", "A user friendly name for the folder", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display name is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Host", FieldType.Text, "Host", "The FTP server address. DNS name or IP-address", new AttributeRequierd { required = true }, new MessageRequierd { required = "Host is required" }));

            // Same 1 to 65535 bounds as SFTP. The default for a new FTP item is 21.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Port", FieldType.Number, "Port", "Port used to connect", new AttributeRequierdMaxMin { required = true, min = 1, max = 65535 }, new MessageRequierd { required = "Port is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Username", FieldType.Text, "Username", "The username for the connection", new AttributeRequierd { required = true }, new MessageRequierd { required = "User is required" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Password", FieldType.Password, "Password", "The password for the account.", new AttributeRequierd { required = true }, new MessageRequierd { required = "Password is required" }));

            // Both selects multiply the option key by 1, so EncryptionMode and ConnectionMode are
            // stored as numbers taken from EncryptionModeList and FtpDataConnectionTypeList.
            schemaCheckPortsList.Add(new SchemaSelect("EncryptionMode", "Encryption mode for the FTP", "The type of encryption mode to use", "(key*1) as value for (key,value) in $AutoField.values.EncryptionModeList"));

            schemaCheckPortsList.Add(new SchemaSelect("ConnectionMode", "Connection mode for the FTP", "The type of connection mode to use (most server can be connected to using Auto Passive)", "(key*1) as value for (key,value) in $AutoField.values.FtpDataConnectionTypeList"));


            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Folder", FieldType.Text, "Folder", "The FTP folder to monitor. Provide a valid FTP location reachable for the file monitor agent",
                        new AttributeRequierd { required = true }, new MessageRequierd { required = "Folder is required" }));


            // Plain ApplicationId key, with no CategoryId.
            AddApplicationIdSchema(schemaCheckPortsList);

            schemaCheckPortsList.Add(new SchemaInput("Description", FieldType.TextArea, "Description for the monitored Folder", ""));

            schemaCheckPortsList.Add(new SchemaInput("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaCheckPortsList.Add(new SchemaInput("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            schemaCheckPortsList.Add(new SchemaInput("Filter", FieldType.Text, "Filter", "RegEx format to only get a specific type of files"));

            // A separate set of size-filter fields, because GetSizeFilter creates new objects on
            // every call.
            schemaCheckPortsList.AddRange(GetSizeFilter());

            schemaCheckPortsList.Add(new SchemaCheckbox("IncludeChildFolders", "Include child folders", "Enable this option to include all sub folders. Individual child folders can be excluded in the 'Exclude child folders' list"));

            var schemaExlcudeChildFolders = new SchemaRepeat("ExcludeChildFolders", "Exclude child folders",
                "To exclude child folders, this will only be used if Include child folders is checked",
                RepeatExcludeChildFoldersSchema(), new ExcludeChildFolder
                {
                    Name = string.Empty,
                });

            schemaCheckPortsList.Add(schemaExlcudeChildFolders);

            // The header reads FTPLocations[$index], so it must track the key given to the FTP
            // repeat.
            containerCheckPortsSchema.AddSchemaInContainer("accordionFtp", "FTP: {{$AutoField.this.FTPLocations[$index].Name}} <i ng-show=\"!$AutoField.this.FTPLocations[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>", schemaCheckPortsList);

            var schemaCheckPortsListItems = new List<ISchema> { containerCheckPortsSchema };

            return schemaCheckPortsListItems;
        }

        /// <summary>
        /// Local folders are laid out differently from the remote kinds. Enabled, Name and
        /// Description sit at the top of the panel, and the other fields are split across a nested
        /// Config tab and an Authentication tab.
        /// </summary>
        private static List<ISchema> RepeatLocalLocationsSchema()
        {
            var schema = new List<ISchema>();
            // Nested tab strip inside each folder item, separate from the top-level tabs in
            // GetSchema.
            var tabsSchema = new SchemaContainers(ContainerType.Tabs);

            // The header's disabled icon reads this Enabled flag.
            schema.Add(new SchemaInput("Enabled", FieldType.Checkbox, "Enabled", "When disabled this resource will be excluded"));
            schema.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Display name", "A user friendly name for the folder", new AttributeRequierd { required = true }, new MessageRequierd { required = "Display name is required" }));
            schema.Add(new SchemaInput("Description", FieldType.TextArea, "Description for the monitored Folder", ""));

            // Added after the three top fields, so the tabs appear below them. The Authentication
            // tab title shows (*) while Impersonation.Enabled is true for that item.
            schema.Add(tabsSchema);

            // Config
            tabsSchema.AddSchemaInContainer("tabConfig", "Config", GetConfigTab());

            // Authentication
            tabsSchema.AddSchemaInContainer("tabAuthentication",
                "Authentication {{$AutoField.this.Folders[$index].Impersonation.Enabled?'(*)':''}}",
                GetAuthenticationTab());

            // Path
            var schemaLocalLocations = new SchemaContainers(ContainerType.Accordion);
            // The accordion wraps the whole item list, tabs included. Its header reads
            // Folders[$index], which matches the key of the Paths repeat.
            schemaLocalLocations.AddSchemaInContainer("accordionPath",
                "Path: {{$AutoField.this.Folders[$index].Name}} <i ng-show=\"!$AutoField.this.Folders[$index].Enabled\" class=\"fa fa-ban ico-red\" title=\"Disabled\"></i>",
                schema);

            // As with the remote kinds, the repeat receives a list holding only the accordion.
            var schemaLocalLocationsList = new List<ISchema> { schemaLocalLocations };

            return schemaLocalLocationsList;
        }

        /// <summary>
        /// Shared size-filter fields, built new on each call so every location list holds its own
        /// instances. Both limits are in bytes, range from 0 to long.MaxValue, and are shown and
        /// required through FilterSizeEnabled.
        /// </summary>
        private static List<ISchema> GetSizeFilter()
        {
            var returnList = new List<ISchema>();

            returnList.Add(new SchemaInput("FilterSizeEnabled", FieldType.Checkbox, "Filter on size", "When enabled the size filter will be applied"));
            // The bounds are long, so 5000000000 for a 5 GB limit is in range even though it
            // exceeds int.MaxValue.
            returnList.Add(new SchemaInputAttrMsgs("FilterSizeMax", FieldType.Number, "Max Size filter", "Max Size filter in bytes, if max is less the min the range between the two will be excluded", new AttrShowRequierdMaxMinOnCheckbox("FilterSizeEnabled", max: long.MaxValue, min: 0), new MessageRequierd { required = "Max Size filter is required" }));
            // Min shares the same bounds and checkbox, and nothing here compares it with Max.
            returnList.Add(new SchemaInputAttrMsgs("FilterSizeMin", FieldType.Number, "Min Size filter", "Min Size filter in bytes, if max is less the min the range between the two will be excluded", new AttrShowRequierdMaxMinOnCheckbox("FilterSizeEnabled", max: long.MaxValue, min: 0), new MessageRequierd { required = "Min Size filter is required" }));

            return returnList;
        }

        /// <summary>
        /// Config tab of a local folder. It holds the path, the application and category ids, the
        /// alert spans, time evaluation, the file-name logging option, the filters and child-folder
        /// handling.
        /// </summary>
        private static List<ISchema> GetConfigTab()
        {
            var schemaFolder = new List<ISchema>();

            // Folder
            schemaFolder.Add(new SchemaInputAttrMsgs("Folder", FieldType.Text, "Folder", "The folder to monitor. Provide a valid path reachable for the file monitor agent",
                            new AttributeRequierd { required = true }, new MessageRequierd { required = "Folder is required" }));

            // Application & Category
            AddApplicationIdSchema(schemaFolder);
            // This is the only call site, so CategoryId exists on Folders items alone.
            AddCategoryIdSchema(schemaFolder);

            // Warning/Error Time Span
            schemaFolder.Add(new SchemaInput("WarningTimeSpan", FieldType.Text, "Warning Time Span", "The longest allowed time span before Warning alert (days.hours:minutes:seconds e.g 7.12:30:59)"));
            // Free text with no format attribute, like the warning span.
            schemaFolder.Add(new SchemaInput("ErrorTimeSpan", FieldType.Text, "Error Time Span", "The longest allowed time span before Error alert (days.hours:minutes:seconds e.g 7.12:30:59)"));

            // Includes
            schemaFolder.Add(new SchemaSelect("TimeEvaluationType", "Time evaluation type", "The type of time property used to evaluate the age of the file", "(key*1) as value for (key,value) in $AutoField.values.TimeEvaluationType"));
            // ReturnAllFileNames is offered only on local folders. The default for a new folder is
            // false.
            schemaFolder.Add(new SchemaCheckbox("ReturnAllFileNames", "Return all file names in the Log Text for the Resource", "NOTE: Enabling this option can affect bandwidth and performance for large number of outdated files"));

            // Filters
            schemaFolder.Add(new SchemaInput("Filter", FieldType.Text, "Filter", "RegEx format to only get a specific type of files"));
            // The same three size-filter fields as the remote kinds, placed after the regex
            // filter.
            schemaFolder.AddRange(GetSizeFilter());

            // Exclude child folder
            schemaFolder.Add(new SchemaCheckbox("IncludeChildFolders", "Include child folders", "Enable this option to include all sub folders. Individual child folders can be excluded in the 'Exclude child folders' list"));

            // Nested repeat for excluded child folders. It holds entries even when
            // IncludeChildFolders is off.
            var schemaExludeChildFolders = new SchemaRepeat("ExcludeChildFolders", "Exclude child folders",
                "To exclude child folders, this will only be used if Include child folders is checked",
                RepeatExcludeChildFoldersSchema(), new ExcludeChildFolder
                {
                    Name = string.Empty,
                });

            schemaFolder.Add(schemaExludeChildFolders);

            return schemaFolder;
        }

        /// <summary>
        /// Authentication tab of a local folder: an impersonation checkbox plus the domain user and
        /// password that depend on it.
        /// </summary>
        private static List<ISchema> GetAuthenticationTab()
        {
            var returnSchema = new List<ISchema>();

            // Impersonation
            returnSchema.Add(new SchemaInput("Impersonation.Enabled", FieldType.Checkbox, "Use impersonation to access files", "Check to use a Windows account to authenticate the Request with"));
            // The attribute names Impersonation.Enabled as its controlling checkbox, so that
            // string must equal the checkbox key above.
            returnSchema.Add(new SchemaInputAttrMsgs("Impersonation.DomainUser", FieldType.Text, "Domain User", "Format: DOMAIN\\User", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Domain User is required." }));
            returnSchema.Add(new SchemaInputAttrMsgs("Impersonation.Password", FieldType.Password, "Password", "The password for the account", new AttrShowRequierdOnCheckbox("Impersonation.Enabled"), new MessageRequierd { required = "Password is required." }));

            return returnSchema;
        }

        /// <summary>
        /// Item fields for one excluded child folder: a single required Name. Used by all four
        /// location kinds.
        /// </summary>
        private static List<ISchema> RepeatExcludeChildFoldersSchema()
        {
            var schemaCheckPortsList = new List<ISchema>();

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "Name", "Name of the folder to exclude",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Name is required" }));


            return schemaCheckPortsList;
        }

        private static List<ISchema> RepeatCategoriesSchema()
        {
            var schemaCheckPortsList = new List<ISchema>();

            // The only attribute is required, and no min or max is set on the id.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("CategoryId", FieldType.Number, "CategoryId", "A unique Id",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Unique postive id for the Category" }));

            // The title argument is empty here, unlike the location fields, so only the help text
            // describes the input.
            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "", "Name of the Category",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Category is required" }));

            schemaCheckPortsList.Add(new SchemaInput("Description", FieldType.TextArea, "",
                "Description about the Category"));


            return schemaCheckPortsList;
        }

        /// <summary>
        /// Same three fields as categories, keyed ApplicationId. The id likewise has no range
        /// limit.
        /// </summary>
        private static List<ISchema> RepeatApplicationsSchema()
        {
            var schemaCheckPortsList = new List<ISchema>();

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("ApplicationId", FieldType.Number,
                "ApplicationId", "A unique Id",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Unique postive id for the Application" }));

            schemaCheckPortsList.Add(new SchemaInputAttrMsgs("Name", FieldType.Text, "", "Name of the Application",
                new AttributeRequierd { required = true },
                new MessageRequierd { required = "Application is required" }));

            schemaCheckPortsList.Add(new SchemaInput("Description", FieldType.TextArea, "", "Description about the Application"));


            return schemaCheckPortsList;
        }

        /// <summary>
        /// Add schema to AutoFieldsContainer
        /// </summary>
        /// <param name="container">AutoFieldsContainer</param>
        /// <param name="schema">Schema</param>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            // Relies on container.schema having been assigned, which GetSchema does before it
            // calls this.
            container.schema.Add(schema);
        }

        /// <summary>
        /// Adds a required CategoryId number field, optionally under a parent object. With no
        /// parent the key is CategoryId. A parent of Impersonation would give
        /// Impersonation.CategoryId. Every call here passes no parent.
        /// </summary>
        private static void AddCategoryIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            var parrentName = string.Empty;

            // IsNullOrWhiteSpace treats null, empty and whitespace-only names alike, so none of
            // them adds a leading dot.
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                parrentName = $"{parrentObjectName}.";
            }

            schema.Add(new SchemaInputAttrMsgs(string.Format("{0}CategoryId", parrentName), FieldType.Number,
             "Category Id", "", new AttributeRequierd { required = true },
             new MessageRequierd { required = "Category Id is required" }));
        }

        /// <summary>
        /// Twin of AddCategoryIdSchema. A parent of Settings yields Settings.ApplicationId, while
        /// null, empty or whitespace yields ApplicationId, which is what all four callers here get.
        /// </summary>
        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            var parrentName = string.Empty;

            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                parrentName = $"{parrentObjectName}.";
            }

            schema.Add(new SchemaInputAttrMsgs(string.Format("{0}ApplicationId", parrentName), FieldType.Number,
             "Application Id", "", new AttributeRequierd { required = true },
             new MessageRequierd { required = "Application Id is required" }));
        }
    }
}
