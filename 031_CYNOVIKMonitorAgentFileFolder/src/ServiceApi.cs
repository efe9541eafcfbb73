/*
 * Serves the file-folder monitor agent's API. It lists monitored files one page at a time for
 * local, SFTP, FTP and NFS locations, and it shows and saves the edit forms of local, SFTP and FTP
 * locations. It also returns file content and reads, verifies, upgrades, saves, exports and
 * imports the settings. Most requests first read the settings file through LoadSettings, which
 * deserializes it and upgrades it with RefreashToLatestVersion, and then map application and
 * category names to ids. The category name picks the helper: "SFTP (SSH)", "FTP/FTPS" and "NFS"
 * each have one, and any other name is treated as a local folder. Saves run VerifyConfiguration,
 * write the whole SettingsModel back, and drop the cached configuration so the next Configuration
 * reply is rebuilt from the file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.Fields;
using CYNOVIK.Libraries.Model.Api.v2;
using Collection_Json = CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.AutoFields;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Api.Extentions;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.ServiceApi;
using VALRITO.Libraries.Common.Assemblies;
using System.Net.FtpClient;
using VALRITO.Models.Generic.File;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels;
using CYNOVIK.MonitorAgent.FileFolder.Helpers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Contracts;
using LazyCache;
using File = System.IO.File;

namespace CYNOVIK.MonitorAgent.FileFolder
{
    /// <summary>
    /// API object for one agent instance; the constructor stores its ExtendedServiceSettings and
    /// creates its cache keys, and the request methods below read those fields.
    /// </summary>
    public class ServiceApi : ServiceApiBase, IFileFolderContract
    {
        /// <summary>
        /// Key of the cached RemoteConfiguration reply, a new GUID per instance; every save removes
        /// it so the next Configuration call reads the file again.
        /// </summary>
        private string _configurationCacheKey;
        /// <summary>
        /// Key under which _cache keeps the built Source; saves do not remove it, so a Source reply
        /// can show earlier settings until the entry expires.
        /// </summary>
        private string _sourceCacheKey;
        /// <summary>
        /// Live service settings cast from the constructor argument; SaveConfiguration copies Debug
        /// and Environment into it, and the NFS requests use its nfsLocationsHelper.
        /// </summary>
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// LazyCache store, used here only for the Source reply; the configuration reply goes
        /// through a separate Cache object.
        /// </summary>
        internal IAppCache _cache;

        #region Actions
        /// <summary>
        /// Builds the action menu for one category. The filter is tested against "SFTP (SSH)",
        /// "FTP/FTPS" and "NFS" in turn, and any other value, the empty default included, gets the
        /// local action, so the returned list always holds exactly one action.
        /// </summary>
        public static List<VALRITO.Models.Generic.Mustache.Actions.Action> GetActions(string filter = "")
        {
            List<Action> actions = new List<VALRITO.Models.Generic.Mustache.Actions.Action>();

            // Setup parameters for the actions
            Field resourceName = new Field() { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" };
            // These Field objects are shared by whichever action is built, and their names are the
            // parameter names that the detail methods below take.
            Field categoryName = new Field() { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" };
            Field applicationName = new Field() { Name = "applicationName", FieldType = FieldType.String, Description = "Name of the application" };
            Field page = new Field() { Name = "page", FieldType = FieldType.Int, Description = "Page to show" };

            // CATEGORY::SFTP (SSH)
            if (Strings.Compare(filter, "SFTP (SSH)", true))
            {
                // Action to list files details
                actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                {
                    ActionId = new Guid("4350F148-203C-4858-95D8-79BFF2A3CFBD"),
                    Name = "SSHFileDetails",
                    DisplayName = "View Details",
                    Description = "Shows a list of the files.",
                    Method = "GET",
                    Fields = new List<Field>() { resourceName, categoryName, applicationName, page }
                });
            }
            // CATEGORY::FTP/FTPS
            else if (Strings.Compare(filter, "FTP/FTPS", true))
            {
                // Action to list files details
                actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                {
                    ActionId = new Guid("E7CFB02B-230A-498B-8EDB-4A91DD0EC9D8"),
                    Name = "FTPFileDetails",
                    DisplayName = "View Details",
                    Description = "Shows a list of the files.",
                    Method = "GET",
                    Fields = new List<Field>() { resourceName, categoryName, applicationName, page }
                });
            }
            // CATEGORY::NFS
            else if (Strings.Compare(filter, "NFS", true))
            {
                // Action to list files details
                actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                {
                    ActionId = new Guid("F830F5BE-66FF-49E5-A05A-E384E8FC5BC0"),
                    Name = "NFSFileDetails",
                    DisplayName = "View Details",
                    Description = "Shows a list of the files.",
                    Method = "GET",
                    Fields = new List<Field>() { resourceName, categoryName, applicationName, page }
                });
            }
            // CATEGORY::LOCAL
            else
            {
                // The local action carries only resource, category and application; unlike the
                // three remote actions it has no page field.
                List<Field> categoryFields = new List<Field>() { resourceName, categoryName, applicationName };

                // Action to list files details
                actions.Add(new VALRITO.Models.Generic.Mustache.Actions.Action()
                {
                    ActionId = new Guid("12000093-716f-4545-ab09-0fca87d61eb9"),
                    Name = "LocalFileDetails",
                    DisplayName = "View Details",
                    Description = "Shows a list of the files.",
                    Method = "GET",
                    Fields = categoryFields
                });
            }
            return actions;
        }

        /// <summary>
        /// Lists one page of files of a local folder location. The folder is found by resource name
        /// together with the category and application ids mapped from their names, and the helper
        /// is asked for 25 files per page in descending FileOrder.
        /// </summary>
        public ApiCollection LocalFileDetails(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {
                // A page of zero or below is read as the first page; for example, 0 or -3 becomes
                // 1.
                if (page <= 0)
                {
                    page = 1;
                }
                // The reply is a collection with a single item holding the helper's file details,
                // plus the template that renders them.
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Load the settings
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // Get the category id
                int categoryId = GetCategoryIdFromName(settingsModel, categoryName);

                // Get the application id
                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                // Add the single item
                collection.Items.Add(new Item()
                {
                    Data = LocalLocationsHelper.GetFilesDetails(settingsModel, resourceName, categoryId, applicationId, 25, page, FileOrder.DESC)
                });

                // Add the template
                collection.Template = GetTemplate("LocalFileDetails");

                // Return the ok response
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Create the message entity
                Libraries.ServiceApi.Models.ExecutedActionMessage result = new Libraries.ServiceApi.Models.ExecutedActionMessage();
                // Any failure, including a settings file that does not deserialize, becomes a 500
                // reply. Its message names the resource and adds the exception message after a
                // line break; the ExecutedActionMessage only carries that text.
                result.Message = string.Format("Failed to list details for files '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message, null);
            }
        }

        /// <summary>
        /// Lists one page of files of an SFTP location. Unlike the local listing, the location is
        /// looked up by resource name and application id only, so the category plays no part.
        /// </summary>
        public ApiCollection SSHFileDetails(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {
                // Same clamp as the local listing: any page below 1 becomes 1.
                if (page <= 0)
                {
                    page = 1;
                }
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Load the settings
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // Get the application id
                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                // Add the single item
                collection.Items.Add(new Item()
                {
                    Data = SshLocationsHelper.GetFilesDetails(settingsModel, resourceName, applicationId, 25, page, FileOrder.DESC)
                });

                // Add the template
                collection.Template = GetTemplate("SSHFileDetails");

                // Return the ok response
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Create the message entity
                Libraries.ServiceApi.Models.ExecutedActionMessage result = new Libraries.ServiceApi.Models.ExecutedActionMessage();
                result.Message = string.Format("Failed to list details for files '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message, null);
            }
        }

        /// <summary>
        /// Fills the SFTP edit form with the stored values of one location, found by resource name
        /// and the id of the named application.
        /// </summary>
        public ApiCollection SSHLocationEdit(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                // IncludeChildFolders goes out as the attribute text checked="checked" or an empty
                // string. The stored password is not put in the data, only a run of '*' of the
                // same length, so an 8-character password shows as ********. The application list
                // offers "- No Application -" and marks the location's application as selected.
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Load the settings
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // Get the application id
                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                // Get the current ssh location
                SshLocationConfiguration sshLocation = SshLocationsHelper.GetSshLocation(settingsModel, resourceName, applicationId);

                // Add the single item
                collection.Items.Add(new Item()
                {
                    Data = new
                    {
                        Name = sshLocation.Name,
                        Description = sshLocation.Description,
                        Applications = CreateViewModelApplicationsList(settingsModel, applicationId, true),
                        Host = sshLocation.Host,
                        Folder = sshLocation.Folder,
                        IncludeChildFolders = sshLocation.IncludeChildFolders ? "checked=\"checked\"" : "",
                        ErrorTimeSpan = sshLocation.ErrorTimeSpan,
                        WarningTimeSpan = sshLocation.WarningTimeSpan,
                        ExcludeChildFolders = sshLocation.ExcludeChildFolders,
                        Filter = sshLocation.Filter,
                        Port = sshLocation.Port,
                        Username = sshLocation.Username,
                        Password = "".PadRight(sshLocation.Password.Length, '*')
                    }
                });

                // Add the template
                collection.Template = GetTemplate("SSHLocationEdit");

                // Return the ok response
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Create the message entity
                Libraries.ServiceApi.Models.ExecutedActionMessage result = new Libraries.ServiceApi.Models.ExecutedActionMessage();
                // A failure in the lookup or in building the data gives the 500 reply, whose text
                // names the resource.
                result.Message = string.Format("Failed to list details for files '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message, null);
            }
        }

        /// <summary>
        /// Saves the SFTP edit form. Host, port, username and password are not among the inputs, so
        /// they keep their stored values.
        /// </summary>
        public ApiCollection SSHLocationSave(string resourceName, string categoryName, string applicationName, string name, string folder, int applicationId, int categoryId, string description, string warningTimeSpan, string errorTimeSpan, string filter, bool includeChildFolders, string excludeChildFolders)
        {
            try
            {
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // The lookup uses applicationName, the application the location belongs to now.
                // SetLocation then assigns the applicationId sent by the form, so one save can
                // move the location to another application.
                SshLocationConfiguration sshLocation = SshLocationsHelper.GetSshLocation(settingsModel, resourceName, GetApplicationIdFromName(settingsModel, applicationName));

                sshLocation.Name = name;
                // SetLocation overwrites the fields shared by all location kinds after the name
                // has been set.
                SetLocation(sshLocation, folder, applicationId, description, warningTimeSpan, errorTimeSpan, filter, includeChildFolders, excludeChildFolders);

                // SaveLocation verifies and writes the whole settingsModel loaded above and
                // reports the new name in its message.
                return SaveLocation(settingsModel, name);
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while writing the file, becomes a 500 that
                // names the resource.
                return Response_InternalServerError("500", "Exception", string.Format("Failed to save the location '{0}'.\r\n{1}", resourceName, ex.Message), null);
            }
        }

        /// <summary>
        /// Fills the local folder edit form. The folder is found by resource name plus the category
        /// and application ids mapped from their names.
        /// </summary>
        public ApiCollection LocalLocationEdit(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                FolderConfiguration folder = LocalLocationsHelper.GetFolder(settingsModel, resourceName, GetCategoryIdFromName(settingsModel, categoryName), applicationId);

                // Both checkbox values, IncludeChildFolders and ReturnAllFileNames, go out as
                // checked="checked" or an empty string; CategoryId and TimeEvaluationType are
                // passed as stored.
                collection.Items.Add(new Item()
                {
                    Data = new
                    {
                        Name = folder.Name,
                        Description = folder.Description,
                        Applications = CreateViewModelApplicationsList(settingsModel, applicationId, true),
                        CategoryId = folder.CategoryId,
                        Folder = folder.Folder,
                        IncludeChildFolders = folder.IncludeChildFolders ? "checked=\"checked\"" : "",
                        ReturnAllFileNames = folder.ReturnAllFileNames ? "checked=\"checked\"" : "",
                        TimeEvaluationType = folder.TimeEvaluationType,
                        ErrorTimeSpan = folder.ErrorTimeSpan,
                        WarningTimeSpan = folder.WarningTimeSpan,
                        ExcludeChildFolders = folder.ExcludeChildFolders,
                        Filter = folder.Filter
                    }
                });

                collection.Template = GetTemplate("LocalLocationEdit");

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Errors while loading or looking up the folder become a 500 that names the
                // resource.
                return Response_InternalServerError("500", "Exception", string.Format("Failed to edit the location '{0}'.\r\n{1}", resourceName, ex.Message), null);
            }
        }

        /// <summary>
        /// Saves the local folder form. The lookup uses the current category and application names,
        /// and the form's categoryId and applicationId are assigned afterwards, so a single save
        /// can move a folder to another category or application.
        /// </summary>
        public ApiCollection LocalLocationSave(string resourceName, string categoryName, string applicationName, string displayName, string folder, int applicationId, int categoryId, string description, string warningTimeSpan, string errorTimeSpan, string filter, TimeEvaluationType timeEvaluationType, bool returnAllFileNames, bool includeChildFolders, string excludeChildFolders)
        {
            try
            {
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                FolderConfiguration location = LocalLocationsHelper.GetFolder(settingsModel, resourceName, GetCategoryIdFromName(settingsModel, categoryName), GetApplicationIdFromName(settingsModel, applicationName));

                // The local-only values are set here; the fields shared with the remote location
                // kinds are set by SetLocation.
                location.Name = displayName;
                location.CategoryId = categoryId;
                location.TimeEvaluationType = timeEvaluationType;
                location.ReturnAllFileNames = returnAllFileNames;
                SetLocation(location, folder, applicationId, description, warningTimeSpan, errorTimeSpan, filter, includeChildFolders, excludeChildFolders);

                return SaveLocation(settingsModel, displayName);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Exception", string.Format("Failed to save the location '{0}'.\r\n{1}", resourceName, ex.Message), null);
            }
        }

        /// <summary>
        /// Fills the FTP edit form in the same way as SSHLocationEdit and adds EncryptionMode; the
        /// password again appears only as asterisks of its stored length.
        /// </summary>
        public ApiCollection FTPLocationEdit(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                FtpLocationConfiguration ftpLocation = FtpLocationsHelper.GetFtpLocation(settingsModel, resourceName, applicationId);

                collection.Items.Add(new Item()
                {
                    Data = new
                    {
                        Name = ftpLocation.Name,
                        Description = ftpLocation.Description,
                        Applications = CreateViewModelApplicationsList(settingsModel, applicationId, true),
                        Host = ftpLocation.Host,
                        Folder = ftpLocation.Folder,
                        IncludeChildFolders = ftpLocation.IncludeChildFolders ? "checked=\"checked\"" : "",
                        ErrorTimeSpan = ftpLocation.ErrorTimeSpan,
                        WarningTimeSpan = ftpLocation.WarningTimeSpan,
                        ExcludeChildFolders = ftpLocation.ExcludeChildFolders,
                        Filter = ftpLocation.Filter,
                        Port = ftpLocation.Port,
                        EncryptionMode = ftpLocation.EncryptionMode,
                        Username = ftpLocation.Username,
                        Password = "".PadRight(ftpLocation.Password.Length, '*')
                    }
                });

                // The template name must match an embedded resource, as GetTemplate builds the
                // path from it.
                collection.Template = GetTemplate("FTPLocationEdit");

                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Exception", string.Format("Failed to edit the location '{0}'.\r\n{1}", resourceName, ex.Message), null);
            }
        }

        /// <summary>
        /// Saves the FTP form. As with SSHLocationSave, the lookup uses the current application
        /// name, while host, port, username and password keep their stored values.
        /// </summary>
        public ApiCollection FTPLocationSave(string resourceName, string categoryName, string applicationName, string displayName, string folder, int applicationId, int categoryId, string description, string warningTimeSpan, string errorTimeSpan, string filter, FtpEncryptionMode encryptionMode, bool includeChildFolders, string excludeChildFolders)
        {
            try
            {
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                FtpLocationConfiguration ftpLocation = FtpLocationsHelper.GetFtpLocation(settingsModel, resourceName, GetApplicationIdFromName(settingsModel, applicationName));

                ftpLocation.Name = displayName;
                // The encryption mode is the one FTP-only value this save writes.
                ftpLocation.EncryptionMode = encryptionMode;
                SetLocation(ftpLocation, folder, applicationId, description, warningTimeSpan, errorTimeSpan, filter, includeChildFolders, excludeChildFolders);

                return SaveLocation(settingsModel, displayName);
            }
            catch (Exception ex)
            {
                return Response_InternalServerError("500", "Exception", string.Format("Failed to save the location '{0}'.\r\n{1}", resourceName, ex.Message), null);
            }
        }

        /// <summary>
        /// The edit forms send the excluded child folders as one text, a folder a line.
        /// </summary>
        private static void SetLocation(Models.Interfaces.BaseLocationConfiguration location, string folder, int applicationId, string description, string warningTimeSpan, string errorTimeSpan, string filter, bool includeChildFolders, string excludeChildFolders)
        {
            // Values are stored exactly as given. The timespan strings are checked only later by
            // VerifyConfiguration, which examines the local folder entries.
            location.Folder = folder;
            location.ApplicationId = applicationId;
            location.Description = description;
            location.WarningTimeSpan = warningTimeSpan;
            location.ErrorTimeSpan = errorTimeSpan;
            location.Filter = filter;
            location.IncludeChildFolders = includeChildFolders;
            // Null becomes an empty list. Text is split on CR and LF with empty pieces dropped, so
            // "logs\r\n\r\n tmp" yields the two names "logs" and "tmp" after trimming.
            location.ExcludeChildFolders = (excludeChildFolders ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => new ExcludeChildFolder { Name = name.Trim() })
                .ToList();
        }

        /// <summary>
        /// Saves an edited location through the same checks as SaveConfiguration.
        /// </summary>
        private ApiCollection SaveLocation(SettingsModel settingsModel, string name)
        {
            List<Collection_Json.Error> errors;

            // A failed check returns 400 with the error list before anything is written, so the
            // file keeps its old content.
            if (!VerifyConfiguration(settingsModel, out errors))
            {
                return Response_BadRequest("400", "Error in configuration", "Correct the errors and save again", errors);
            }

            // The whole model is written, not only the edited location.
            WriteToSettingsFileJson<SettingsModel>(settingsModel);

            // Removing the cached configuration makes the next Configuration call rebuild it from
            // the file just written; the Source entry in _cache is left as it is.
            new Cache().Remove(_configurationCacheKey);

            // The success reply carries only a message with the saved name, not the updated
            // location.
            return Response_Ok(CreateCollection_SingleOk(new Libraries.ServiceApi.Models.ExecutedActionMessage { StatusOk = true, Message = string.Format("The location '{0}' is saved.", name) }));
        }

        /// <summary>
        /// The text of a file of the location, found as FileDownload finds it.
        /// </summary>
        public ApiCollection FileContent(string resourceName, string categoryName, string applicationName, string file)
        {
            try
            {
                // The file is fetched through GetFile, the same path FileDownload uses, with the
                // application id mapped from its name.
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                Transfer transfer = GetFile(settingsModel, resourceName, categoryName, GetApplicationIdFromName(settingsModel, applicationName), file);

                // The Content bytes are gzip data and are unpacked here. StreamReader decodes them
                // as UTF-8 unless a byte order mark says otherwise, and disposing the reader also
                // closes the inner streams.
                using (var reader = new System.IO.StreamReader(new System.IO.Compression.GZipStream(new System.IO.MemoryStream(transfer.Content), System.IO.Compression.CompressionMode.Decompress)))
                {
                    // The reply pairs the file's name with its whole text, which is read into
                    // memory in one pass.
                    return Response_Ok(CreateCollection_SingleOk(new { transfer.Name, Content = reader.ReadToEnd() }));
                }
            }
            catch (Exception ex)
            {
                // Errors go through Response_Exception with code 500, not the plain 500 reply the
                // listing methods build.
                return Response_Exception(ex, "Failed to show the file", "500");
            }
        }

        /// <summary>
        /// Lists one page of files of an FTP location: 25 per page in descending FileOrder, with
        /// the lookup by resource name and application id only.
        /// </summary>
        public ApiCollection FTPFileDetails(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {
                // Same page clamp as the other listings.
                if (page <= 0)
                {
                    page = 1;
                }
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Load the settings
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // Get the application id
                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                // Add the single item
                collection.Items.Add(new Item()
                {
                    Data = FtpLocationsHelper.GetFilesDetails(settingsModel, resourceName, applicationId, 25, page, FileOrder.DESC)
                });

                // Add the template
                collection.Template = GetTemplate("FTPFileDetails");

                // Return the ok response
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Create the message entity
                Libraries.ServiceApi.Models.ExecutedActionMessage result = new Libraries.ServiceApi.Models.ExecutedActionMessage();
                result.Message = string.Format("Failed to list details for files '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message, null);
            }
        }

        /// <summary>
        /// Works like FTPFileDetails, but the NFS helper is an instance held by _settings rather
        /// than a static class, so it depends on the settings passed to the constructor.
        /// </summary>
        public ApiCollection NFSFileDetails(string resourceName, string categoryName, string applicationName, int page)
        {
            try
            {
                if (page <= 0)
                {
                    page = 1;
                }
                Collection collection = new Collection();
                collection.Items = new List<Item>();

                // Load the settings
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // Get the application id
                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                // Add the single item
                collection.Items.Add(new Item()
                {
                    Data = _settings.nfsLocationsHelper.GetFilesDetails(settingsModel, resourceName, applicationId, 25, page, FileOrder.DESC)
                });

                // Add the template
                collection.Template = GetTemplate("NFSFileDetails");

                // Return the ok response
                return Response_Ok_WithEtag(collection);
            }
            catch (Exception ex)
            {
                // Create the message entity
                Libraries.ServiceApi.Models.ExecutedActionMessage result = new Libraries.ServiceApi.Models.ExecutedActionMessage();
                result.Message = string.Format("Failed to list details for files '{0}'.\r\n{1}", resourceName, ex.Message);
                result.StatusOk = false;
                return Response_InternalServerError("500", "Exception", result.Message, null);
            }
        }

        /// <summary>
        /// Returns the Transfer exactly as GetFile builds it, with its content still gzipped;
        /// FileContent is the variant that unpacks it to text.
        /// </summary>
        public ApiCollection FileDownload(string resourceName, string categoryName, string applicationName, string identifier)
        {
            try
            {
                // Load the settings
                SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

                // Get the application id
                int applicationId = GetApplicationIdFromName(settingsModel, applicationName);

                // The identifier is handed unchanged to the category's helper, which decides which
                // file it names.
                return Response_Ok(CreateCollection_SingleOk(GetFile(settingsModel, resourceName, categoryName, applicationId, identifier)));
            }
            catch (Exception ex)
            {
                return Response_Exception(ex, "Failed to download the file", "500");
            }
        }

        /// <summary>
        /// A file of the location, gzipped; only a file the location's listing reaches.
        /// </summary>
        private Transfer GetFile(SettingsModel settingsModel, string resourceName, string categoryName, int applicationId, string identifier)
        {
            // The category name selects the helper in the same order as GetActions, and any name
            // matching none of the three remote categories is handled as a local category.
            Transfer transfer = null;

            // Category::SSH
            if (Strings.Compare(categoryName, "SFTP (SSH)", true))
            {
                transfer = SshLocationsHelper.GetFile(settingsModel, resourceName, applicationId, identifier);
            }
            // Category::FTP
            else if (Strings.Compare(categoryName, "FTP/FTPS", true))
            {
                transfer = FtpLocationsHelper.GetFile(settingsModel, resourceName, applicationId, identifier);
            }
            // Category::NFS
            else if (Strings.Compare(categoryName, "NFS", true))
            {
                // The NFS helper comes from _settings, like in NFSFileDetails.
                transfer = _settings.nfsLocationsHelper.GetFile(settingsModel, resourceName, applicationId, identifier);
            }
            // Category::Local
            else
            {
                // Only local folders are keyed by category; an unknown category name maps to id 0
                // here.
                int categoryId = GetCategoryIdFromName(settingsModel, categoryName);
                transfer = LocalLocationsHelper.GetFile(settingsModel, resourceName, categoryId, applicationId, identifier);
            }

            return transfer;
        }

        /// <summary>
        /// Returns the id of the first category whose name equals categoryName under
        /// string.Compare, which is case-sensitive and culture-aware. No match gives 0, and with
        /// duplicate names the first in list order wins.
        /// </summary>
        private static int GetCategoryIdFromName(SettingsModel settingsModel, string categoryName)
        {
            Category category = settingsModel.Categories.Where(c => string.Compare(c.Name, categoryName) == 0).FirstOrDefault();
            int categoryId = 0;
            if (category != null)
            {
                categoryId = category.CategoryId;
            }
            return categoryId;
        }

        /// <summary>
        /// Same lookup for applications. An unknown name gives 0, which is also the value of the "-
        /// No Application -" entry in the form list, so such a location shows that entry as
        /// selected.
        /// </summary>
        private static int GetApplicationIdFromName(SettingsModel settingsModel, string applicationName)
        {
            Application application = settingsModel.Applications.Where(a => string.Compare(a.Name, applicationName) == 0).FirstOrDefault();
            int applicationId = 0;
            if (application != null)
            {
                applicationId = application.ApplicationId;
            }
            return applicationId;
        }

        /// <summary>
        /// Loads an embedded HTML template from this assembly by name. For example,
        /// "FTPFileDetails" looks for "IM.MonitorAgent.FileFolder.Templates.FTPFileDetails.html",
        /// so every name passed here needs a resource at exactly that path.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            return EmbeddedResources.GetTemplate($"IM.MonitorAgent.FileFolder.Templates.{name}.html", Assembly.GetAssembly(typeof(CYNOVIK.MonitorAgent.FileFolder.ServiceApi)));
        }

        /// <summary>
        /// Builds the application drop-down: an optional "- No Application -" entry with value "0"
        /// comes first, followed by all applications sorted by name.
        /// </summary>
        private List<FormSelectValue> CreateViewModelApplicationsList(SettingsModel settingsModel, int applicationId, bool allowNoApplication)
        {
            List<FormSelectValue> applications = new List<FormSelectValue>();
            if (allowNoApplication)
            {
                applications.Add(new FormSelectValue()
                {
                    DisplayValue = "- No Application -",
                    Value = "0",
                    Title = "",
                    Attributes = applicationId == 0 ? "selected" : ""
                });
            }
            // Each entry whose id equals applicationId gets "selected". With applications B (id 2)
            // and A (id 1) and applicationId 2, the list is No Application, A, B with B selected;
            // with applicationId 0 the first entry is selected instead.
            applications.AddRange(settingsModel.Applications.OrderBy(a => a.Name).Select(a => new FormSelectValue()
            {
                DisplayValue = a.Name,
                Value = a.ApplicationId.ToString(),
                Title = a.Description,
                Attributes = a.ApplicationId == applicationId ? "selected" : ""
            }));
            return applications;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The settings are cast to ExtendedServiceSettings, so a settings object of any other type
        /// fails here with an InvalidCastException.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings) :
            base(version, ref apiConnection, currentUser, ref settings, typeof(CYNOVIK.MonitorAgent.FileFolder.ServiceApi))
        {
            // Store the parameters
            this._settings = (ExtendedServiceSettings)settings;

            // Generate cache keys
            this._configurationCacheKey = Guid.NewGuid().ToString();
            // Both cache keys are fresh GUIDs, so separate ServiceApi instances do not share
            // cached entries.
            this._sourceCacheKey = Guid.NewGuid().ToString();

            // Create the cache
            this._cache = new CachingService();
        }
        #endregion

        #region Service Contracts
        /// <summary>
        /// Returns the monitored source. Unauthenticated callers get the Unauthorized reply;
        /// otherwise the Source is built once and kept for DefaultCacheTime seconds.
        /// </summary>
        public Source Source()
        {
            try
            {
                LogDebug("Request for /Source");

                if (!IsAuthenticated())
                {
                    LogInformation("Request for /Source return Unauthorized");
                    return Source_Unauthorized();
                }

                // GetOrAdd runs GetSourceInternal only when the key is missing or expired. The
                // expiry is absolute: with DefaultCacheTime 60, the Source is rebuilt at most
                // about once a minute for this instance.
                Source source = _cache.GetOrAdd(this._sourceCacheKey, () => GetSourceInternal(), DateTimeOffset.Now.AddSeconds(this._settings.DefaultCacheTime));

                LogDebug($"Return Source");

                // Return the data
                return Source_Ok_WithEtag(source);
            }
            catch (Exception ex)
            {
                // Unlike the other endpoints, this one logs the error and rethrows instead of
                // building an error reply.
                LogError($"Failed to return source", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the Source from the settings file: categories come from CategoriesHelper,
        /// applications are taken straight from the settings, and resources come from SourceHelper.
        /// </summary>
        private Source GetSourceInternal()
        {
            // Load the settings
            SettingsModel settingsModel = LoadSettings(ReadFromSettingsFile());

            Source source = new Source();

            // Configure the source
            source.Extensions = SourceExtensions.None;
            source.Categories = CategoriesHelper.CreateCategories(settingsModel);
            source.Applications = settingsModel.Applications;

            // Get source resource helper
            SourceHelper sourceHelper = new SourceHelper(_settings);
            // The async resource query is waited on synchronously; GetAwaiter().GetResult() lets
            // its exception surface directly rather than wrapped in an AggregateException.
            source.Resources = sourceHelper.Get(settingsModel).GetAwaiter().GetResult();

            // Return the source
            return source;
        }

        #endregion

        #region Das Blinkenlights Contract

        /// <summary>
        /// Returns the actions for the filter as a collection with one item per action, which with
        /// GetActions means exactly one item, tagged with this API's version.
        /// </summary>
        public override Collection_Json.ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // Create the response colection singleton
            Collection collection = new Collection();
            collection.Version = this._version;
            collection.Items = new List<Collection_Json.Item>();

            // Add each action
            foreach (VALRITO.Models.Generic.Mustache.Actions.Action entry in GetActions(filter))
            {
                // Create the item instance
                Collection_Json.Item item = new Item();
                item.Data = entry;

                // Add the item
                collection.Items.Add(item);
            }

            // Return the collection
            return Response_Ok_WithEtag(collection);
        }

        /// <summary>
        /// Returns the remote configuration reply, from cache when present. Any failure gives a 500
        /// with an empty title and message, so exception details are not sent.
        /// </summary>
        public override ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch
            {
                return Response_InternalServerError("500", "", "", null);
            }
        }

        /// <summary>
        /// Replaces the settings with the posted JSON. The JSON is deserialized and upgraded,
        /// verified, partly copied to the live settings, and written to the file; the cached
        /// configuration is then dropped before the new reply is built.
        /// </summary>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }
                // Load the settings to verify there are no errors
                SettingsModel settingsModel = LoadSettings(settings);
                List<Collection_Json.Error> errors = new List<Collection_Json.Error>();

                // Verification runs before anything changes, so a rejected configuration leaves
                // both the file and the live settings as they were.
                if (!VerifyConfiguration(settingsModel, out errors))
                {
                    return Response_BadRequest("400", "Error in configuration", "Correct the errors and save again", errors);
                }

                // Copy settings
                this._settings.EnableDebugOutput = settingsModel.Debug;
                // Debug and Environment take effect in the running service at once; the other
                // values are read from the file by later requests.
                this._settings.Environment = settingsModel.Environment;

                // Save to file
                WriteToSettingsFileJson<SettingsModel>(settingsModel);

                // Get the cache
                Cache cache = new Cache();

                // Remove the cache
                cache.Remove(_configurationCacheKey);

                // Return the instance
                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                // Unlike Configuration, this 500 carries the full exception text from
                // ex.ToString().
                return Response_InternalServerError("500", "Error while saving settings", ex.ToString(), null);
            }
        }

        /// <summary>
        /// Checks that each local folder's warning and error timespans parse with
        /// TimeSpan.TryParse: "00:05:00" and "1.02:00:00" pass, "five minutes" fails. FTP, SFTP and
        /// NFS entries are not checked. The first bad value ends the check, so errors holds one
        /// entry when false is returned.
        /// </summary>
        private bool VerifyConfiguration(SettingsModel settingsModel, out List<Collection_Json.Error> errors)
        {
            errors = new List<Collection_Json.Error>();

            // Checking folder entries
            foreach (FolderConfiguration folder in settingsModel.Folders)
            {
                // An exception while checking one folder skips that folder and the loop continues
                // without recording an error for it.
                try
                {
                    TimeSpan test;
                    if (!TimeSpan.TryParse(folder.WarningTimeSpan, out test))
                    {
                        errors.Add(new Collection_Json.Error()
                        {
                            Code = "FF-TS-001",
                            Title = "Error in Warning timespan",
                            Message = $"The Path '{folder.Name}', timespan {folder.WarningTimeSpan} is not a valid timespan"
                        });
                        return false;
                    }
                    if (!TimeSpan.TryParse(folder.ErrorTimeSpan, out test))
                    {
                        errors.Add(new Collection_Json.Error()
                        {
                            Code = "FF-TS-002",
                            Title = "Error in Error timespan",
                            Message = $"The Path '{folder.Name}', timespan {folder.ErrorTimeSpan} is not a valid timespan"
                        });
                        return false;
                    }
                }
                catch
                {
                    // WE just don't care
                }
            }

            // Reached when no folder failed, including when there are no folders at all.
            return true;
        }

        /// <summary>
        /// Deserializes the settings JSON with Json.NET and brings it to the latest layout; invalid
        /// JSON throws, and the exception reaches the caller.
        /// </summary>
        public static SettingsModel LoadSettings(string jsonSettings)
        {
            SettingsModel settingsModel = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);
            return RefreashToLatestVersion(settingsModel);
        }

        /// <summary>
        /// Upgrades a settings model in place, one version step after another. Each test reads the
        /// version the previous step may have just set, so a "1.0" model passes through every step
        /// and leaves as "1.6" in one call. Versions matching no step, such as "1.6" or null, are
        /// left unchanged. Changes stay in memory until a save writes the model.
        /// </summary>
        public static SettingsModel RefreashToLatestVersion(SettingsModel settingsModel)
        {
            // Missing lists are replaced by empty ones first, so the upgrade loops below and the
            // name lookups can enumerate them.
            if (settingsModel.Applications == null)
            {
                settingsModel.Applications = new List<Application>();
            }
            if (settingsModel.Categories == null)
            {
                settingsModel.Categories = new List<Category>();
            }
            if (settingsModel.Folders == null)
            {
                settingsModel.Folders = new List<FolderConfiguration>();
            }
            if (settingsModel.FTPLocations == null)
            {
                settingsModel.FTPLocations = new List<FtpLocationConfiguration>();
            }
            if (settingsModel.SSHLocations == null)
            {
                settingsModel.SSHLocations = new List<SshLocationConfiguration>();
            }
            if (settingsModel.NFSLocations == null)
            {
                settingsModel.NFSLocations = new List<NfsLocationConfiguration>();
            }
            if (string.Compare(settingsModel.Version, "1.0") == 0)
            {
                // Models at version 1.0 get the culture name of the running process.
                settingsModel.CultureInfo = System.Globalization.CultureInfo.CurrentCulture.Name;
                settingsModel.Version = "1.1";
            }
            if (string.Compare(settingsModel.Version, "1.1") == 0)
            {
                settingsModel.Version = "1.2";
            }
            // New impersonation
            if (string.Compare(settingsModel.Version, "1.2") == 0)
            {
                settingsModel.Version = "1.3";
                // Folders without impersonation get a disabled one with an empty user and
                // password; existing impersonation settings are kept.
                foreach (FolderConfiguration folder in settingsModel.Folders)
                {
                    if (folder.Impersonation == null)
                    {
                        folder.Impersonation = new Impersonation()
                        {
                            Enabled = false,
                            DomainUser = "",
                            Password = ""
                        };
                    }
                }
            }
            if (string.Compare(settingsModel.Version, "1.3") == 0)
            {
                settingsModel.Version = "1.4";
            }
            if (string.Compare(settingsModel.Version, "1.4") == 0)
            {
                // This step sets Enabled to true and FilterSizeEnabled to false on every location
                // of all four kinds, whatever they held before.
                foreach (FolderConfiguration locationFolder in settingsModel.Folders)
                {
                    locationFolder.Enabled = true;
                    locationFolder.FilterSizeEnabled = false;
                }
                foreach (FtpLocationConfiguration locationFtp in settingsModel.FTPLocations)
                {
                    locationFtp.Enabled = true;
                    locationFtp.FilterSizeEnabled = false;
                }
                foreach (SshLocationConfiguration locationSsh in settingsModel.SSHLocations)
                {
                    locationSsh.Enabled = true;
                    locationSsh.FilterSizeEnabled = false;
                }
                foreach (NfsLocationConfiguration locationNfs in settingsModel.NFSLocations)
                {
                    locationNfs.Enabled = true;
                    locationNfs.FilterSizeEnabled = false;
                }

                settingsModel.Version = "1.5";
            }
            if (string.Compare(settingsModel.Version, "1.5") == 0)
            {
                foreach (NfsLocationConfiguration locationNfs in settingsModel.NFSLocations)
                {
                    // Every NFS location gets UseIdEnabled set to true.
                    locationNfs.UseIdEnabled = true;
                }

                settingsModel.Version = "1.6";
            }
            return settingsModel;
        }

        /// <summary>
        /// Returns the configuration reply from the cache. On a miss it reads the settings file,
        /// upgrades it, stores it as compact JSON beside the schema from RemoteConfigJsonHelper,
        /// and caches it for DefaultCacheTime.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            // Create cahce
            Cache cache = new Cache();

            // Get the instance if possible
            var instance = (RemoteConfiguration)cache.Get(_configurationCacheKey);
            if (instance == null)
            {
                instance = new RemoteConfiguration();
                // Add default information
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                settingsModel = RefreashToLatestVersion(settingsModel);
                JObject jsettings = JObject.FromObject(settingsModel);
                // Formatting.None gives single-line JSON, whereas the export and import replies
                // use indented JSON.
                instance.Settings = jsettings.ToString(Formatting.None);
                instance.Schema = RemoteConfigJsonHelper.GetSchema();

                cache.Add(_configurationCacheKey, instance, CachePriority.Default, this._settings.DefaultCacheTime);
            }
            // Return the collection
            return CreateCollection_SingleOk(instance);
        }

        /// <summary>
        /// Returns the settings file as indented JSON. The file is read without
        /// RefreashToLatestVersion, so the export keeps the version and layout stored in the file.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                JObject jsettings = JObject.FromObject(settingsModel);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(jsettings.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                // The error reply carries only the exception message; the full exception goes to
                // the log.
                return Response_InternalServerError("500", "Error", ex.Message, null);
            }
        }

        /// <summary>
        /// Imports settings by passing them to SaveConfiguration, which checks authentication again
        /// and runs the same verification; any reply carrying an error is returned unchanged.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }
                var saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                    return saved;

                // On success the file is read back, so the reply shows what was written, already
                // upgraded by LoadSettings inside SaveConfiguration.
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                JObject jsettings = JObject.FromObject(settingsModel);

                return Response_Ok_WithEtag(CreateCollection_SingleOk(jsettings.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                // Failures outside SaveConfiguration, such as reading the file back, are logged
                // and returned as a 500 with the exception message.
                LogError("Failed to get import configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message, null);
            }
        }
        #endregion
    }
}
