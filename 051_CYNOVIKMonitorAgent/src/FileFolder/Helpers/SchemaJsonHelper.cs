/*
 * Builds the JSON form description for the File Folder agent's remote configuration. GetSchema
 * creates an AutoFieldsContainer whose values are a FileFolderStaticValues instance. It adds one
 * accordion container with an Applications tab, a Categories tab and a Settings tab, then
 * serializes the whole container with Json.NET. Each tab's field list comes from one of the
 * private builders. The private extension methods append the shared id fields to a list or add a
 * schema to the container's schema list, which must already exist.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    using VALRITO.Models.Generic.AutoFields;
    using VALRITO.Models.Generic.AutoFields.Attributes;
    using VALRITO.Models.Generic.AutoFields.Attributes.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Schemas;
    using VALRITO.Models.Generic.AutoFields.Schemas.Interfaces;
    using VALRITO.Models.Generic.AutoFields.Types;
    using VALRITO.Models.Generic.AutoFields.Messages;
    using VALRITO.Models.Generic.AutoFields.Messages.Interfaces;
    using Newtonsoft.Json;
    using CYNOVIK.Libraries.Contracts.DataContracts;
    using System.Collections.Generic;
    using FieldType = VALRITO.Models.Generic.AutoFields.Types.FieldType;

    public static class SchemaJsonHelper
    {
        /// <summary>
        /// A new container and a new values instance are built on every call, so each call returns
        /// a complete, independent JSON string. Select expressions such as
        /// "$AutoField.values.ExpressionType" refer to the values object by field name, so renaming
        /// a FileFolderStaticValues field breaks the matching select.
        /// </summary>
        public static string GetSchema()
        {
            var container = new AutoFieldsContainer
            {
                values = new FileFolderStaticValues(),
                schema = new List<ISchema>()
            };

            // All three tabs go into this one accordion container, which becomes the only
            // top-level entry in container.schema.
            SchemaContainers schemaContainers = new SchemaContainers(ContainerType.accordion);


            // The Application passed last has ApplicationId -1 and empty strings. Its property
            // names match the field keys from RepeatApplicationsSchema (ApplicationId, Name,
            // Description), and the object goes to SchemaRepeat together with that list.
            SchemaRepeat repeatConfigurations = new SchemaRepeat(
                                                       "Applications"
                                                       , "Applications"
                                                       , "Applications make it easier to separate folders could for example be name integrations"
                                                       , RepeatApplicationsSchema()
                                                       , new Application
                                                       {
                                                           ApplicationId = -1,
                                                           Name = string.Empty,
                                                           Description = string.Empty,
                                                       }
                                                 );

            // Same shape as the applications repeat: the Category with CategoryId -1 and empty
            // strings matches the CategoryId, Name and Description keys from
            // RepeatCategoriesSchema.
            SchemaRepeat repeatCategories = new SchemaRepeat(
                                                       "Categories",
                                                       "Categories",
                                                       "Categories make it easier to separate folders could for example be the purpose of the folder In/Out/Shared",
                                                       RepeatCategoriesSchema(),
                                                       new Category { CategoryId = -1, Name = string.Empty, Description = string.Empty }
                                                );


            // The first argument is the section key and the second its title. Each call adds one
            // tab to the same accordion.
            schemaContainers.AddSchemaInContainer("tabApplication", "Applications", repeatConfigurations);
            schemaContainers.AddSchemaInContainer("tabCategory", "Categories", repeatCategories);
            schemaContainers.AddSchemaInContainer("tabSettings", "Settings", GetSettings());

            // The accordion is added only after all three tabs are filled. AddSchema appends to
            // the list created in the initializer above.
            container.AddSchema(schemaContainers);

            // Both schema and values are written out. Dictionary<int, string> fields become JSON
            // objects with string keys, for example {"3":"Json Path"}.
            return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// The Settings tab has two fields: Environment is a required string that shows its own
        /// required message, and Debug is a plain checkbox.
        /// </summary>
        private static List<ISchema> GetSettings()
        {
            return new List<ISchema>{
                    new SchemaInputAttrMsgs(
                                "Environment"
                                , FieldType.String
                                , "Environment"
                                , "The Environment (Test/Prod/QA)"
                                , new AttributeRequierd(){required = true}
                                , new MessageRequierd(){required = "Environment is required"}
                            )
                    ,
                    new SchemaCheckbox(
                                "Debug"
                                , "Debug"
                                , "Whether the agent should write debug information to the log file"
                            )
            };
        }

        /// <summary>
        /// Builds one main container holding an "accordionPath" section. The fields are added in a
        /// fixed order: Name and Folder (both required), ApplicationId, CategoryId, Description,
        /// the two time spans, the expression-type select, and the three options. No parent name is
        /// passed to the id helpers, so their keys stay "ApplicationId" and "CategoryId".
        /// </summary>
        private static List<ISchema> RepeatPathsSchema()
        {
            SchemaContainers container = new SchemaContainers(ContainerType.main);



            List<ISchema> eACs = new List<ISchema>();
            eACs.Add(
                new SchemaInputAttrMsgs(
                        "Name"
                        , FieldType.String
                        , "Display name"
                        , "A user friendly name for the folder."
                        , new AttributeRequierd { required = true }
                        , new MessageRequierd{ required = "Display name is required" }
                     ));

            eACs.Add(
                    new SchemaInputAttrMsgs(
                            "Folder"
                            , FieldType.String
                            , "Folder"
                            , "The folder to monitor. Provide a valid path reachable for the file monitor agent."
                            , new AttributeRequierd { required = true }
                            , new MessageRequierd{ required = "Folder is required" }
                         ));

            eACs.AddApplicationIdSchema();

            eACs.AddCategoryIdSchema();

            eACs.Add(new SchemaInput("Description", FieldType.TextArea, "Description for the monitored Folder", ""));
            // WarningTimeSpan and ErrorTimeSpan are free text strings; nothing here checks their
            // format.
            eACs.Add(new SchemaInput("WarningTimeSpan", FieldType.String, "Warning Time Span", ""));
            eACs.Add(new SchemaInput("ErrorTimeSpan", FieldType.String, "Error Time Span", ""));
            // The options come from values.ExpressionType, and key*1 turns each string key into a
            // number, so choosing "Json Path" stores 3, not "3".
            eACs.Add(new SchemaSelect("ExpressionType", "Time evaluation type", "The type of time property used to evaluate the age of the file.", "(key*1) as value for (key,value) in $AutoField.values.ExpressionType"));
            eACs.Add(new SchemaCheckbox("ReturnAllFileNames", "Return all file names in the Log Text for the Resource.", "NOTE: Enabling this option can affect bandwidth and performance for large number of outdated files."));
            // Filter is free text; the description says RegEx, but the pattern is not validated
            // here.
            eACs.Add(new SchemaInput("Filter", FieldType.String, "Filter", "RegEx format to only get a specific type of files"));
            eACs.Add(new SchemaCheckbox("IncludeChildFolders", "Include child folders", "Enable this option to include all subfolders. Individual child folders can be excluded in the 'Exclude child folders' list."));

            container.AddSchemaInContainer("accordionPath", "Path", eACs);

            return new List<ISchema> { container };
        }

        /// <summary>
        /// Each excluded child folder entry is a single required Name field.
        /// </summary>
        private static List<ISchema> RepeatExcludeChildFoldersSchema()
        {
            return new List<ISchema> {
                    new SchemaInputAttrMsgs(
                            "Name"
                            , FieldType.String
                            , "Name"
                            , "Name of the folder to exclude"
                            , new AttributeRequierd(){required = true}
                            , new MessageRequierd(){required = "Name is required"}
                        )
                };
        }

        /// <summary>
        /// Fields for one category row: CategoryId is a required int, Name is required and has an
        /// empty label, and Description is an optional text area. The required message for
        /// CategoryId mentions a positive id, but no attribute here enforces a range.
        /// </summary>
        private static List<ISchema> RepeatCategoriesSchema()
        {
            return new List<ISchema> {

                new SchemaInputAttrMsgs(
                    "CategoryId"
                    ,FieldType.Int
                    ,"CategoryId"
                    ,"A unique Id"
                    ,new AttributeRequierd { required = true }
                    ,new MessageRequierd { required = "Unique postive id for the Category" }
                    )
                ,

                new SchemaInputAttrMsgs(
                    "Name"
                    ,FieldType.String
                    ,""
                    ,"Name of the Category"
                    ,new AttributeRequierd { required = true }
                    ,new MessageRequierd { required = "Category is required" }
                    )
                ,

                  new SchemaInput(
                    "Description"
                    ,FieldType.TextArea
                    , ""
                    , "Description about the Category"
                    )

            };
        }

        /// <summary>
        /// Same layout as the category row, keyed ApplicationId, Name and Description. As with
        /// categories, only "required" is enforced on the id.
        /// </summary>
        private static List<ISchema> RepeatApplicationsSchema()
        {
            return new List<ISchema> {

                new SchemaInputAttrMsgs(
                    "ApplicationId"
                    ,FieldType.Int
                    ,"ApplicationId"
                    ,"A unique Id"
                    ,new AttributeRequierd { required = true }
                    ,new MessageRequierd { required = "Unique postive id for the Application" }
                    )
                ,

                new SchemaInputAttrMsgs(
                    "Name"
                    ,FieldType.String
                    ,""
                    ,"Name of the Application"
                    ,new AttributeRequierd { required = true }
                    ,new MessageRequierd { required = "Application is required" }
                    )
                ,

                  new SchemaInput(
                    "Description"
                    ,FieldType.TextArea
                    , ""
                    , "Description about the Application"
                    )

            };
        }

        /// <summary>
        /// Appends to container.schema, which must be non-null; GetSchema creates it as an empty
        /// list before the first call.
        /// </summary>
        private static void AddSchema(this AutoFieldsContainer container, ISchema schema)
        {
            container.schema.Add(schema);
        }

        /// <summary>
        /// The optional parent name becomes a dotted prefix on the field key. A null, empty or
        /// whitespace name gives "CategoryId"; "Path" gives "Path.CategoryId". The field is always
        /// a required int labelled "Category Id".
        /// </summary>
        private static void AddCategoryIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            string parentOgname = string.Empty;
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                parentOgname = $"{parrentObjectName}.";
            }
            schema.Add(
                    new SchemaInputAttrMsgs(
                        parentOgname + "CategoryId",
                        FieldType.Int,
                         "Category Id",
                        "",
                        new AttributeRequierd { required = true },
                        new MessageRequierd { required = "Category Id is required" }
                    )
            );
        }

        /// <summary>
        /// Same prefix rule as AddCategoryIdSchema: a parent name of "Path" gives
        /// "Path.ApplicationId", and a null or blank name gives "ApplicationId". The field is
        /// always a required int.
        /// </summary>
        private static void AddApplicationIdSchema(this List<ISchema> schema, string parrentObjectName = null)
        {
            string parentOgname = string.Empty;
            if (!string.IsNullOrWhiteSpace(parrentObjectName))
            {
                parentOgname = $"{parrentObjectName}.";
            }
            schema.Add(
                    new SchemaInputAttrMsgs(
                        parentOgname + "ApplicationId",
                        FieldType.Int,
                         "Application Id",
                        "",
                        new AttributeRequierd { required = true },
                        new MessageRequierd { required = "Application Id is required" }
                    )
            );
        }
    }
}
