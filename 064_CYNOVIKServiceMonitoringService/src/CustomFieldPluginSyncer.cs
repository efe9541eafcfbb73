/*
 * Loads custom field plugins from a folder named by a system parameter and keeps the custom field
 * type rows in the database in line with them. The constructor reads the folder parameter and, if
 * the stored path is missing, tries to rewrite it to a newer folder layout; it then runs a first
 * Sync. Sync loads the plugin DLLs into the shared settings object and reports any files that
 * failed to load. It then calls RegisterCustomFieldPlugins, which inserts new types, updates
 * changed ones, copies database ids back onto the plugin instances and warns about rows whose
 * plugin was not loaded. Problems are written to the audit table and to trace or log4net output.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins.Core.CustomFieldPlugin.Interfaces;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;
using System.Text;

namespace CYNOVIK.Service.MonitoringService
{
    /// <summary>
    /// The class responsible for syncing database with customFields that exist in plugin folder.
    /// There is some logic to auto update the CustomFieldPluginsFolder if an old path exist in database value.
    /// </summary>
    public class CustomFieldPluginSyncer
    {
        /// <summary>
        /// Logger used for per-file plugin load errors; the rest of the class writes through Trace
        /// via Log.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("CustomFieldPluginSyncer");

        private readonly CustomFieldTypeManager customFieldTypeManager;
        protected readonly AuditManager auditManager;
        private readonly SystemParameterManager systemParameterManager;
        private readonly MonitorViewManager monitorViewManager;

        /// <summary>
        /// System parameter record holding the plugin folder path;
        /// UpdatePluginsFolderToGallerel5from4 can rewrite and save its Value, and Sync reads it on
        /// every call.
        /// </summary>
        private Libraries.Model.Config.SystemParameter customFieldPluginsFolderValue;

        /// <summary>
        /// Shared settings object; Sync replaces its CustomFieldPlugins list and
        /// RegisterCustomFieldPlugins sets CustomFieldTypeId on each entry.
        /// </summary>
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Construction does real work: it reads the database, may rewrite the folder parameter and
        /// loads all plugins. It throws ArgumentException when the folder parameter is missing or
        /// no usable folder is found.
        /// </summary>
        public CustomFieldPluginSyncer(string currentUser, ref ExtendedServiceSettings settings, LogAuditHelper logAuditHelper)
        {
            _settings = settings;
            Stopwatch watch = new Stopwatch();
            watch.Start();

            this.systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            this.customFieldTypeManager = new CustomFieldTypeManager(settings.ConnectionString, currentUser);
            this.auditManager = new AuditManager(settings.ConnectionString, currentUser);
            this.monitorViewManager = new MonitorViewManager(settings.ConnectionString, currentUser);

            Log("Loading customFields.");

            // The folder path comes from the system parameter stored under the AlarmPluginsFolder
            // key; a missing record stops construction.
            this.customFieldPluginsFolderValue = this.systemParameterManager.GetByKey(SystemParameterKeys.AlarmPluginsFolder);
            if (this.customFieldPluginsFolderValue == null)
            {
                throw new ArgumentException("CustomFieldPluginsFolder can not/should not be null.");
            }

            bool foundFolder = Directory.Exists(this.customFieldPluginsFolderValue.Value);
            if (!foundFolder)
            {
                // Only tried when the stored path does not exist; false is passed in, so the
                // result stays false unless the layout rewrite finds the newer folder.
                foundFolder = UpdatePluginsFolderToGallerel5from4(foundFolder);
            }

            if (!foundFolder)
            {
                throw new ArgumentException(string.Format("Folder '{0}' does not exist or is not accessible for the service. Make sure that the systemparameter CustomFieldPluginsFolder points to a valid accessible folder for plugins.", this.customFieldPluginsFolderValue.Value));
            }

            this.auditManager.Save(string.Format("CustomField plugin folder found {0}.", this.customFieldPluginsFolderValue.Value), LogAuditLevel.Information);
            this.Log(string.Format("CustomField plugin folder found {0}.", this.customFieldPluginsFolderValue.Value));

            // The first run also traces how many plugins were found.
            Sync(logAuditHelper, true);

            watch.Stop();
            Log(string.Format("Time elapsed in constructor: {0} ms", watch.Elapsed.TotalMilliseconds));
            watch.Reset();
        }

        /// <summary>
        /// Retries a missing folder under a newer layout. Example: stored "C:\X\IM Monitoring
        /// Service\plugins" has parent "C:\X\IM Monitoring Service", whose name matches ignoring
        /// case. Its parent "C:\X" then gives the candidate "C:\X\Monitoring Service\plugins".
        /// Nothing changes if the parent folder has any other name.
        /// </summary>
        private bool UpdatePluginsFolderToGallerel5from4(bool foundFolder)
        {
            // Gallerel 4.0 to 5 upgrade may have moved the location. That was in old versions.
            string folderExtractedFromGallerel4 = Path.GetDirectoryName(this.customFieldPluginsFolderValue.Value);
            // If we are running a new version of Gallerel then update the path to new location
            if (Strings.Compare(Path.GetFileName(folderExtractedFromGallerel4), "IM Monitoring Service", ignoreCase: true) == true)
            {
                folderExtractedFromGallerel4 = Path.GetDirectoryName(folderExtractedFromGallerel4);
                string folderForGallerel5 = Path.Combine(folderExtractedFromGallerel4, "Monitoring Service", "plugins");
                foundFolder = Directory.Exists(folderForGallerel5);
                if (foundFolder == true)
                {
                    this.customFieldPluginsFolderValue.Value = folderForGallerel5;
                    // The new path is saved to the system parameter, so later starts find the
                    // folder directly; a new sequential GUID is passed with the save.
                    this.systemParameterManager.Save(this.customFieldPluginsFolderValue, SequentialGuid.NewSequentialGuid());
                }
            }

            // If the parent folder name did not match, the value passed in is returned unchanged.
            return foundFolder;
        }

        /// <summary>
        /// Reports each failed plugin file once; later entries with a Filename already seen are
        /// skipped. Does nothing when the list is null.
        /// </summary>
        private void LogNotLoadedPlugins(LogAuditHelper logAuditHelper, List<PluginLoadingError> notLoadedPluginInstances)
        {
            if (notLoadedPluginInstances != null)
            {
                HashSet<string> notInAllreadyLogged = new HashSet<string>();
                foreach (var notLoadedPluginInstance in notLoadedPluginInstances)
                {
                    if (notInAllreadyLogged.Add(notLoadedPluginInstance.Filename))
                    {
                        List<string> allreadySaved = new List<string>();
                        // The type must match exactly, so only a ReflectionTypeLoadException
                        // itself, not a subclass, gets its loader exceptions expanded.
                        if (notLoadedPluginInstance.Exception.GetType() == typeof(ReflectionTypeLoadException))
                        {
                            foreach (var exception in ((ReflectionTypeLoadException)notLoadedPluginInstance.Exception).LoaderExceptions)
                            {
                                // Every loader exception is written to the error log, repeats
                                // included; only distinct messages are kept for the audit text.
                                var msg = string.Format("{0}", exception.Message);
                                if (!allreadySaved.Contains(msg))
                                {
                                    allreadySaved.Add(msg);
                                }
                                log.Error(string.Format("{0} {1}", logAuditHelper.CorrelationId, msg), notLoadedPluginInstance.Exception);
                            }
                        }

                        string errorMessage;
                        // Example: loader messages "a", "b", "a" give the suffix "Detailed Error:
                        // a, b".
                        if (allreadySaved.Count > 0)
                        {
                            errorMessage = string.Format("Could not load Custom Field plugin \"{0}\" from file \"{1}\"! Error: {2}, Detailed Error: {3}",
                                                                               notLoadedPluginInstance.Instance,
                                                                               notLoadedPluginInstance.Filename,
                                                                               notLoadedPluginInstance.Exception.Message,
                                                                               allreadySaved.Aggregate((current, next) => current + ", " + next));
                        }
                        else
                        {
                            errorMessage = string.Format("Could not load Custom Field plugin \"{0}\" from file \"{1}\"! Error: {2}",
                                                   notLoadedPluginInstance.Instance,
                                                   notLoadedPluginInstance.Filename,
                                                   notLoadedPluginInstance.Exception.Message);
                        }

                        // Logged as fatal and saved to the audit table as faulted, tagged with the
                        // correlation id of this sync.
                        log.Fatal(string.Format("{0} {1}", logAuditHelper.CorrelationId, errorMessage), notLoadedPluginInstance.Exception);
                        auditManager.Save(logAuditHelper.CreateLog(errorMessage, LogAuditStatus.Faulted, LogAuditLevel.Fatal));
                    }
                }
            }
        }

        /// <summary>
        /// Reloads all plugins from the folder and re-registers them; it can run again after
        /// construction. A ReflectionTypeLoadException is caught and reported, and any other
        /// exception propagates. The method returns true whenever it returns.
        /// </summary>
        public bool Sync(LogAuditHelper logAuditHelper, bool firstRun = false)
        {
            try
            {
                List<PluginLoadingError> notLoadedPluginInstances;
                // Only *.dll files in the folder are scanned. The new list replaces the previous
                // one in the shared settings, and files that failed are returned in
                // notLoadedPluginInstances.
                this._settings.CustomFieldPlugins = Plugins.GetPluginsSafe<ICustomFieldPluginBase>(customFieldPluginsFolderValue.Value, out notLoadedPluginInstances, "*.dll");
                LogNotLoadedPlugins(logAuditHelper, notLoadedPluginInstances);
                if (firstRun)
                {
                    Log(string.Format("Number of plugins found '{0}'", _settings.CustomFieldPlugins.Count));
                }

                // Runs after the list is replaced, so the fresh plugin instances receive their
                // database ids.
                RegisterCustomFieldPlugins(logAuditHelper.CorrelationId);
            }
            catch (ReflectionTypeLoadException rex)
            {
                this.Log(string.Format("Exception thrown while loading customFields: {0}", rex.ToString()));
                StringBuilder allErrors = new StringBuilder();
                foreach (Exception exSub in rex.LoaderExceptions)
                {
                    allErrors.AppendLine(exSub.Message);
                    // When a dependency file is missing and the assembly binding log is not empty,
                    // that log is appended after the message.
                    if (exSub is FileNotFoundException)
                    {
                        FileNotFoundException exFileNotFound = exSub as FileNotFoundException;
                        if (!string.IsNullOrEmpty(exFileNotFound.FusionLog))
                        {
                            allErrors.AppendLine("Fusion Log:");
                            allErrors.AppendLine(exFileNotFound.FusionLog);
                        }
                    }

                    // A blank line separates the entries of each loader exception.
                    allErrors.AppendLine();
                }

                string errorMessage = allErrors.ToString();
                Log(errorMessage);
                auditManager.Save(errorMessage, LogAuditLevel.Error);
            }

            return true;
        }

        /// <summary>
        /// Throws ArgumentNullException when no plugin list is loaded. An empty list skips insert,
        /// update and id assignment but still runs the orphan check, so every database row with a
        /// PluginGUID is then reported.
        /// </summary>
        public void RegisterCustomFieldPlugins(Guid correlationId)
        {
            if (this._settings.CustomFieldPlugins == null)
            {
                throw new ArgumentNullException("customFieldPlugin");
            }

            bool updated = false;
            // Snapshot of the database rows; rows inserted below are not in it until it is
            // reloaded.
            var dbItems = customFieldTypeManager.GetAll(-1, -1, "");

            if (this._settings.CustomFieldPlugins != null && this._settings.CustomFieldPlugins.Count > 0)
            {
                // Plugins whose GUID has no row yet. The query is deferred, so Count and the loop
                // each evaluate it against the same snapshot.
                var pluginItemsToAdd = this._settings.CustomFieldPlugins.Where(t => !dbItems.Any(d => d.PluginGUID == t.PluginGUID));
                if (pluginItemsToAdd.Count() > 0)
                {
                    // New customFields have been added or the dbitem have been removed probably manually...
                    Trace.WriteLine(string.Format("Found plugin that is not in database!"));
                    foreach (var customFieldPlugin in pluginItemsToAdd)
                    {
                        Trace.WriteLine(String.Format("Adding plugin to database. Name: {0}, Description: {1}, PluginId: {2}", customFieldPlugin.Name, customFieldPlugin.Description, customFieldPlugin.PluginGUID));
                        CustomFieldType config = new CustomFieldType();
                        config.Name = customFieldPlugin.Name;
                        config.PluginGUID = customFieldPlugin.PluginGUID;
                        config.Description = customFieldPlugin.Description;
                        config.WebSite = customFieldPlugin.WebSite;
                        config.Version = customFieldPlugin.Version;
                        config.Settings = customFieldPlugin.Settings;
                        config.SettingsSchema = customFieldPlugin.SettingsSchema;

                        this.customFieldTypeManager.Save(config);
                        updated = true;
                    }
                }

                // Plugins that already have a row. Rows inserted just above are not in the
                // snapshot, so new plugins are not compared a second time.
                var pluginItems = this._settings.CustomFieldPlugins.Where(t => dbItems.Any(d => d.PluginGUID == t.PluginGUID));
                if (pluginItems.Count() > 0)
                {
                    foreach (var cfp in pluginItems)
                    {
                        var dbItem = dbItems.Where(d => d.PluginGUID == cfp.PluginGUID).First();
                        bool dbItemUpdated = false;

                        // string.Compare treats two nulls as equal and null as different from any
                        // string, so a change to or from null is also written back.
                        if (string.Compare(dbItem.Name, cfp.Name) != 0)
                        {
                            dbItem.Name = cfp.Name;
                            dbItemUpdated = true;
                        }

                        if (string.Compare(dbItem.Description, cfp.Description) != 0)
                        {
                            dbItem.Description = cfp.Description;
                            dbItemUpdated = true;
                        }

                        if (string.Compare(dbItem.WebSite, cfp.WebSite) != 0)
                        {
                            dbItem.WebSite = cfp.WebSite;
                            dbItemUpdated = true;
                        }

                        if (string.Compare(dbItem.SettingsSchema, cfp.SettingsSchema) != 0)
                        {
                            dbItem.SettingsSchema = cfp.SettingsSchema;
                            dbItemUpdated = true;
                        }

                        if (string.Compare(dbItem.Version, cfp.Version) != 0)
                        {
                            dbItem.Version = cfp.Version;
                            dbItemUpdated = true;
                        }

                        // The plugin derives its settings from the stored ones, so values already
                        // in the database can carry over; the row is saved only if the result
                        // differs.
                        string newSettings = cfp.UpdateSettings(dbItem.Settings);
                        if (string.Compare(dbItem.Settings, newSettings) != 0)
                        {
                            dbItem.Settings = newSettings;
                            dbItemUpdated = true;
                        }

                        // One save per row, however many of its fields changed.
                        if (dbItemUpdated)
                        {
                            customFieldTypeManager.Save(dbItem);
                            updated = true;
                        }
                    }
                }

                if (updated)
                {
                    // Update dbItems in case there where added items that do not have a registered customFieldTypeId in dbItems.
                    dbItems = customFieldTypeManager.GetAll(-1, -1, "");
                }

                foreach (var plugin in this._settings.CustomFieldPlugins)
                {
                    // Copies the database id onto each plugin instance. Every loaded plugin is
                    // expected to have a row here, supplied by the inserts and the reload above.
                    plugin.CustomFieldTypeId = dbItems.Where(d => d.PluginGUID == plugin.PluginGUID).FirstOrDefault().CustomFieldTypeId.Value;
                }
            }

            // Now we take all items in Database that is NOT items in customFieldPlugin list.
            var objOrphansInDatabase = dbItems.Except(dbItems.Join(this._settings.CustomFieldPlugins, d => d.PluginGUID, p => (Guid?)p.PluginGUID, (d, p) => d)).ToList();

            // It is only interesting if it has a pluginGuid that has been loaded from the folder before
            objOrphansInDatabase = objOrphansInDatabase.Where(p => p.PluginGUID != null).ToList();

            // Example: rows A (guid g1), B (g2) and C (no guid) with only plugin g1 loaded leave B
            // as the only orphan. Each orphan gives one warning in the audit table, and no row is
            // deleted.
            if (objOrphansInDatabase != null && objOrphansInDatabase.Count > 0)
            {
                foreach (var orphan in objOrphansInDatabase)
                {
                    // We have a custom field that was loaded before but it is NOT in the list of loaded custom fields:
                    string message = string.Format("Missing plugin. There is an Custom Field plugin registered in the database but the custom plugin for it was not loaded from the plugins folder set by a systemparameter, either it is not accessible or it does not exist. CustomFields will not be executed. Name='{0}', Description='{1}', PluginGuid='{2}', CustomFieldId='{3}'.",
                        orphan.Name,
                        orphan.Description,
                        orphan.PluginGUID,
                        orphan.CustomFieldTypeId);

                    auditManager.Save(message, LogAuditLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Write trace Message.
        /// </summary>
        /// <param name="message">Message to write</param>
        private void Log(string message)
        {
            // Every trace message from this class carries the same service prefix.
            message = string.Format("Gallerel Monitoring Service: {0}", message);
            Trace.WriteLine(message);
        }
    }
}
