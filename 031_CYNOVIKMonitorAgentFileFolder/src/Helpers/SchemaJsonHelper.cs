/*
 * Builds the JSON definition of a settings form for a folder-monitoring agent and returns it as a
 * string. GetSchema puts four tabs in a tabset: a repeating list of folder entries, a repeating
 * list of applications, a repeating list of categories, and a small block of global settings. The
 * folder entries are wrapped in an accordion and hold a nested repeat for excluded child folders.
 * The private helpers each return a new field list, which GetSchema places into the container
 * before serializing it. No state is kept between calls, so every call builds new objects and
 * gives the same output.
 */
using Newtonsoft.Json;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Model.AutoFields;
using CYNOVIK.Libraries.Model.AutoFields.Interfaces;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using System;
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    /// <summary>
    /// Static helper with no fields; its public entry point is GetSchema, and the other members
    /// build parts of that result.
    /// </summary>
    public static class SchemaJsonHelper
    {
        /// <summary>
        /// Builds the values and the field tree, then serializes both, so one object carries the
        /// form data and its layout.
        /// </summary>
        public static string GetSchema()
        {
            // The schema list starts empty rather than null because AddSchema calls Add on it,
            // which would throw a NullReferenceException on a null list. The TimeEvaluationType
            // select further down reads its choices from a path under values, so this values
            // object supplies them.
            var m_aContainer = new AutoFieldsContainer()
            {
                values = new FileFolderStaticValues(),
                schema = new List<ISchema>()
            };

            // One tabset holds every tab; each AddSchemaInContainer call below adds a tab with an
            // id, a title and its field list.
            var m_contSchemaContainers = new SchemaContainers(ContainerType.tabset);

            // defaultObjectValues is the starting state of a folder entry added in the form. The
            // time spans use the d.hh:mm:ss layout, so "0.00:10:00" is ten minutes and
            // "0.00:20:00" twenty minutes. ApplicationId and CategoryId start at 0 here, while new
            // Application and Category entries start at -1.
            var m_schRepeatPathsSchema =
                new SchemaRepeat(
                    objectName: "Folders",
                    displayText: "Folder",
                    tooltip: "Folders are the places the Agent are looking for files",
                    schemas: RepeatPathsSchema(),
                    defaultObjectValues: new SettingsPath()
                    {
                        ApplicationId = 0,
                        CategoryId = 0,
                        Name = String.Empty,
                        Description = String.Empty,
                        WarningTimeSpan = "0.00:10:00",
                        ErrorTimeSpan = "0.00:20:00",
                        Filter = String.Empty,
                        Folder = "C:\\temp",
                        IncludeChildFolders = false,
                        ReturnAllFileNames = false,
                        ExcludeChildFolders = new List<ExcludeChildFolder>(),
                        TimeEvaluationType = TimeEvaluationType.Created
                    });

            // Each application entry is edited with the three fields from
            // RepeatApplicationsSchema. A new entry starts with ApplicationId -1 and empty
            // strings.
            var m_schApplicationSchemas =
                new SchemaRepeat(
                    objectName: "Applications",
                    displayText: "Applications",
                    tooltip: "Applications make it easier to separate folders could for example be name integrations",
                    schemas: RepeatApplicationsSchema(),
                    defaultObjectValues: new Application() { ApplicationId = -1, Name = String.Empty, Description = String.Empty });

            // Same shape as the applications repeat, for categories; a new entry starts with
            // CategoryId -1.
            var m_schCategorySchemas =
                new SchemaRepeat(
                    objectName: "Categories",
                    displayText: "Categories",
                    tooltip: "Categories make it easier to separate folders could for example be the purpose of the folder In/Out/Shared",
                    schemas: RepeatCategoriesSchema(),
                    defaultObjectValues: new Category() { CategoryId = -1, Name = String.Empty, Description = String.Empty });

            // Tabs are added in this order: Paths, Applications, Categories, then Settings.
            // Settings receives a plain field list rather than a repeat.
            m_contSchemaContainers.AddSchemaInContainer("tabPaths", "Paths", m_schRepeatPathsSchema);
            m_contSchemaContainers.AddSchemaInContainer("tabApplication", "Applications", m_schApplicationSchemas);
            m_contSchemaContainers.AddSchemaInContainer("tabCategory", "Categories", m_schCategorySchemas);
            m_contSchemaContainers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());
            // The container ends up with a single top-level schema entry, the tabset, which nests
            // everything else.
            AddSchema(m_aContainer, m_contSchemaContainers);

            // Uses Json.NET with default settings, so property names come from the model classes
            // as declared.
            return JsonConvert.SerializeObject(m_aContainer);
        }

        /// <summary>
        /// Global settings: a required Environment text field and an optional Debug checkbox. The
        /// list is used directly as a tab's content.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            var m_Schema = new List<ISchema>();

            var m_schAutoFieldESchemaInputEnvironment =
                new SchemaInputAttrMsgs(
                    objectName: "Environment",
                    type: FieldType.text,
                    displayText: "Environment",
                    tooltip: "The Environment (Test/Prod/QA)",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Environment is required" });

            var m_schAutoFieldESchemaInputDebug =
                new SchemaCheckbox(
                    objectName: "Debug",
                    displayText: "Debug",
                    tooltip: "Whether the agent should write debug information to the log file");

            m_Schema.Add(m_schAutoFieldESchemaInputEnvironment);
            m_Schema.Add(m_schAutoFieldESchemaInputDebug);

            return m_Schema;
        }

        /// <summary>
        /// Fields for one folder entry. They are wrapped in an accordion with a single
        /// "accordionPath" panel, so the returned list has exactly one item, the accordion
        /// container.
        /// </summary>
        private static List<ISchema> RepeatPathsSchema()
        {
            var m_contSchemaContainers = new SchemaContainers(ContainerType.accordion);

            List<ISchema> m_Schema = new List<ISchema>();

            // Name and Folder are the only required text inputs in a folder entry. Description,
            // the time spans and Filter carry no required attribute.
            var m_schMoniteredProgramSchemaInputNameEdit =
                new SchemaInputAttrMsgs(
                    objectName: "Name",
                    type: FieldType.text,
                    displayText: "Display name",
                    tooltip: "A user friendly name for the folder.",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Display name is required" });

            var m_schMoniteredProgramSchemaInputFolder =
                new SchemaInputAttrMsgs(
                    objectName: "Folder",
                    type: FieldType.text,
                    displayText: "Folder",
                    tooltip: "The folder to monitor. Provide a valid path reachable for the file monitor agent.",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Folder is required" });


            var m_schSchemaInputName =
                new SchemaInput(
                    objectName: "Description",
                    type: FieldType.textArea,
                    displayText: "Description for the monitored Folder",
                    tooltip: "");

            // WarningTimeSpan and ErrorTimeSpan are free text inputs; nothing here checks their
            // format against the d.hh:mm:ss defaults.
            var m_schSchemaInputWarningTimespan =
                new SchemaInput(
                    objectName: "WarningTimeSpan",
                    type: FieldType.text,
                    displayText: "Warning Time Span",
                    tooltip: "");

            var m_schSchemaInputErrorTimespan =
                new SchemaInput(
                    objectName: "ErrorTimeSpan",
                    type: FieldType.text,
                    displayText: "Error Time Span",
                    tooltip: "");

            // The list expression walks the key/value pairs under values.TimeEvaluationType and
            // uses the key as the stored value. The default entry's TimeEvaluationType.Created
            // must therefore match one of those keys to appear selected.
            var m_schSchemaInputComputer =
                new SchemaSelect(
                    objectName: "TimeEvaluationType",
                    displayText: "Time evaluation type",
                    tooltip: "The type of time property used to evaluate the age of the file.",
                    list: "key as value for (key,value) in $AutoField.values.TimeEvaluationType");

           
            // Only the tooltip covers the cost: with this checked, every outdated file name goes
            // into the log text.
            var m_schIsReturnAllFilenamesCheckbox =
                new SchemaCheckbox(
                    objectName: "ReturnAllFileNames",
                    displayText: "Return all file names in the Log Text for the Resource.",
                    tooltip: "NOTE: Enabling this option can affect bandwidth and performance for large number of outdated files.");
            
            var m_schSchemaInputFilter =
                new SchemaInput(
                    objectName: "Filter",
                    type: FieldType.text,
                    displayText: "Filter",
                    tooltip: "RegEx format to only get a specific type of files");

            var m_schSearchSubfolderCheckbox =
                new SchemaCheckbox(
                    objectName: "IncludeChildFolders",
                    displayText: "Include child folders",
                    tooltip: "Enable this option to include all subfolders. Individual child folders can be excluded in the 'Exclude child folders' list.");


            // Nested repeat inside each folder entry. Every excluded child folder has one required
            // Name field, and a new one starts with an empty Name.
            var m_schExcludedSubfoldersList =
                new SchemaRepeat(
                    objectName: "ExcludeChildFolders",
                    displayText: "Exclude child folders",
                    tooltip: "To exclude chiledfolders, this will only be used if Include child folders is checked",
                    schemas: RepeatExcludeChildFoldersSchema(),
                    defaultObjectValues: new ExcludeChildFolder() { Name = String.Empty });


            // Fields are added in display order. The two extension calls insert the id inputs
            // between Folder and Description.
            m_Schema.Add(m_schMoniteredProgramSchemaInputNameEdit);
            m_Schema.Add(m_schMoniteredProgramSchemaInputFolder);
            // Called without a parent name, so the objectNames are plain "ApplicationId" and
            // "CategoryId", matching the SettingsPath properties given in the default entry.
            m_Schema.AddApplicationIdSchema();
            m_Schema.AddCategoryIdSchema();
            m_Schema.Add(m_schSchemaInputName);
            m_Schema.Add(m_schSchemaInputWarningTimespan);
            m_Schema.Add(m_schSchemaInputErrorTimespan);
            m_Schema.Add(m_schSchemaInputComputer);
            m_Schema.Add(m_schIsReturnAllFilenamesCheckbox);
            m_Schema.Add(m_schSchemaInputFilter);
            m_Schema.Add(m_schSearchSubfolderCheckbox);
            m_Schema.Add(m_schExcludedSubfoldersList);


            // The whole folder field list becomes the content of the single accordion panel.
            m_contSchemaContainers.AddSchemaInContainer("accordionPath", "Path", m_Schema);
            return new List<ISchema>() { m_contSchemaContainers };
        }

        /// <summary>
        /// One required Name input per excluded child folder; the list has exactly one field.
        /// </summary>
        private static List<ISchema> RepeatExcludeChildFoldersSchema()
        {
            var m_Schema = new List<ISchema>();

            var m_schSchemaInputNameEdit =
                new SchemaInputAttrMsgs(
                    objectName: "Name",
                    type: FieldType.text,
                    displayText: "Name",
                    tooltip: "Name of the folder to exclude",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Name is required" });

            m_Schema.Add(m_schSchemaInputNameEdit);

            return m_Schema;

        }

        /// <summary>
        /// Three fields per category: a required numeric CategoryId, a required Name and a
        /// Description textarea. Name and Description have empty display text, so only their
        /// tooltips label them.
        /// </summary>
        private static List<ISchema> RepeatCategoriesSchema()
        {
            var m_Schema = new List<ISchema>();

            // Only required is set; the "unique positive id" wording exists only in the message
            // text, and no uniqueness or sign rule is attached here.
            var m_schSchemaInputCategoryId =
                new SchemaInputAttrMsgs(
                    objectName: "CategoryId",
                    type: FieldType.number,
                    displayText: "CategoryId",
                    tooltip: "A unique Id",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Unique postive id for the Category" });

            var m_schSchemaInputNameEdit =
                new SchemaInputAttrMsgs(
                    objectName: "Name",
                    type: FieldType.text,
                    displayText: "",
                    tooltip: "Name of the Category",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Category is required" });

            var m_schSchemaInputDescription =
                new SchemaInput(
                    objectName: "Description",
                    type: FieldType.textArea,
                    displayText: "",
                    tooltip: "Description about the Category");

            m_Schema.Add(m_schSchemaInputCategoryId);
            m_Schema.Add(m_schSchemaInputNameEdit);
            m_Schema.Add(m_schSchemaInputDescription);

            return m_Schema;
        }

        /// <summary>
        /// Same three-field shape as RepeatCategoriesSchema, keyed on ApplicationId instead of
        /// CategoryId.
        /// </summary>
        private static List<ISchema> RepeatApplicationsSchema()
        {
            var m_Schema = new List<ISchema>();

            var m_schSchemaInputApplicationId =
                new SchemaInputAttrMsgs(
                    objectName: "ApplicationId",
                    type: FieldType.number,
                    displayText: "ApplicationId",
                    tooltip: "A unique Id",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Unique postive id for the Application" });

            var m_schSchemaInputNameEdit =
                new SchemaInputAttrMsgs(
                    objectName: "Name",
                    type: FieldType.text,
                    displayText: "",
                    tooltip: "Name of the Application",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Application is required" });

            var m_schSchemaInputDescription =
                new SchemaInput(
                    objectName: "Description",
                    type: FieldType.textArea,
                    displayText: "",
                    tooltip: "Description about the Application");

            m_Schema.Add(m_schSchemaInputApplicationId);
            m_Schema.Add(m_schSchemaInputNameEdit);
            m_Schema.Add(m_schSchemaInputDescription);

            return m_Schema;
        }

        /// <summary>
        /// Appends one schema to the container's top-level list. It relies on that list already
        /// existing, which GetSchema's initializer provides.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        { 
            container.schema.Add(schema);
        }

        /// <summary>
        /// Appends a required numeric "Category Id" input. With a parent name such as "Path", the
        /// objectName becomes "Path.CategoryId"; with null, empty or whitespace it is just
        /// "CategoryId". Within this class it is called only without a parent name.
        /// </summary>
        private static void AddCategoryIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            string seperater = string.Empty;

            // IsNullOrWhiteSpace makes a name of only spaces count as no parent, so it never
            // produces an objectName like "  .CategoryId".
            if (!String.IsNullOrWhiteSpace(parrentObjectName))
            {
                seperater = String.Format("{0}.", parrentObjectName);
            }

            schema.Add(
                item: new SchemaInputAttrMsgs(
                    objectName: seperater + "CategoryId",
                    type: FieldType.number,
                    displayText: "Category Id",
                    tooltip: "",
                    attr: new AttrRequierd() { required = true },
                    mgs: new MsgsRequierd() { required = "Category Id is required" }));
        }

        /// <summary>
        /// Counterpart of AddCategoryIdSchema for ApplicationId, with the same prefix rule. For
        /// example, a parent name of "Path" gives "Path.ApplicationId".
        /// </summary>
        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            string seperater = string.Empty;

            if(!String.IsNullOrWhiteSpace(parrentObjectName))
            {
                seperater = String.Format("{0}.", parrentObjectName);
            }

            schema.Add(
                item: new SchemaInputAttrMsgs(
                        objectName: seperater + "ApplicationId",
                        type: FieldType.number,
                        displayText: "Application Id",
                        tooltip: "",
                        attr: new AttrRequierd() { required = true },
                        mgs: new MsgsRequierd() { required = "Application Id is required" })); 
        }
    }
}
