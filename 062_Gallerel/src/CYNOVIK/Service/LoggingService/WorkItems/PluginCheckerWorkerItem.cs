/*
 * Recurring work item that finds search field expression plugins in a folder taken from a system
 * parameter and merges newly loaded ones into a plugin list shared with its creator. The
 * constructor resolves the folder: it throws if the parameter is missing, then, if the folder does
 * not exist, tries a migrated "Logging Service\plugins" path, and finally falls back to a
 * "plugins" folder beside the entry assembly, creating it when needed. Each Run loads four kinds
 * of plugins from that folder, gathers their load failures, logs and audits each failing file
 * once, and adds plugins whose PluginGUID is not yet in the list before registering the list.
 */
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.LoggingService.Helpers;
using Gallerel.Service.LoggingService.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CYNOVIK.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Class PluginCheckerWorkerItem
    /// </summary>
    class PluginCheckerWorkerItem : IMWorkItem
    {
        #region Fields

        /// <summary>
        /// At construction this holds the caller's list object, so plugins added in Run are visible
        /// to the caller holding that list.
        /// </summary>
        private List<ProcessingPlugin> _processingPlugins;
        private IServiceSettings _settings;
        /// <summary>
        /// Folder path read by every loader call in Run; it is set only by the constructor and the
        /// migration helper.
        /// </summary>
        private string _searchFieldExpressionTypesPluginFolderValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginCheckerWorkerItem" /> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="processingPlugins">The processing plugins.</param>
        internal PluginCheckerWorkerItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins)
            : base(interval, currentUser, ref settings)
        {
            _settings = settings;
            _processingPlugins = processingPlugins;
            WorkItemName = "PluginCheckerWorkerItem";

            // Get plugins folder
            var setting = systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder);
            // A missing parameter stops construction, so a work item never exists without a folder
            // value.
            if (setting == null)
            {
                throw new ArgumentException("Gallerel Logging Service: SearchFieldExpressionTypesPluginFolder can not/should not be null.");
            }
            else
            {
                // The setting is treated as a Parameter; its Value is the starting candidate for
                // the plugin folder.
                _searchFieldExpressionTypesPluginFolderValue = (setting as Parameter).Value;
            }

            // Check if plugin folder exists
            var foundFolder = Directory.Exists(_searchFieldExpressionTypesPluginFolderValue);

            // Not in the proper folder, check for Gallerel 5 installed
            if (!foundFolder)
            {
                // Only reached when the configured folder is absent; the argument is false here,
                // and the helper returns it unchanged when the path does not match the old layout.
                foundFolder = UpdatePluginsFolderToGallerel5from4(foundFolder);
            }

            // Check if plugin folder is in service folder
            if (!foundFolder)
            {
                (setting as Parameter).Value = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "plugins");

                // See if 5.0 migration folder exists
                if (!Directory.Exists((setting as Parameter).Value))
                {
                    // The fallback value is set on the in-memory parameter object; unlike the
                    // migration path, no Save call is made for it.
                    Directory.CreateDirectory((setting as Parameter).Value);
                }

                _searchFieldExpressionTypesPluginFolderValue = (setting as Parameter).Value;
            }
        }

        private bool UpdatePluginsFolderToGallerel5from4(bool foundFolder)
        {
            // Example: a value of "X\IM Logging Service\plugins" gives "X\IM Logging Service"
            // here; its last segment matches, its parent "X" is taken, and the candidate becomes
            // "X\Logging Service\plugins".
            var oldPluginsFolder = Path.GetDirectoryName(_searchFieldExpressionTypesPluginFolderValue);
            if (Strings.Compare(
                Path.GetFileName(oldPluginsFolder), "IM Logging Service",
                true))
            {
                oldPluginsFolder = Path.GetDirectoryName(oldPluginsFolder);
                var newFolderPath = Path.Combine(oldPluginsFolder, "Logging Service", "plugins");
                foundFolder = Directory.Exists(newFolderPath);

                if (foundFolder)
                {
                    // The parameter is fetched again, then updated and saved under a new
                    // sequential Guid so the migrated path persists; the field is updated too so
                    // this run uses it.
                    var newPluginFolderParameter = systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder);
                    (newPluginFolderParameter as Parameter).Value = newFolderPath;
                    systemParameterManager.Save(newPluginFolderParameter, SequentialGuid.NewSequentialGuid());
                    _searchFieldExpressionTypesPluginFolderValue = newFolderPath;
                }
            }

            // True only if the migrated folder exists; otherwise the constructor goes on to the
            // fallback folder.
            return foundFolder;
        }


        #endregion



        #region Methods
        /// <summary>
        /// Runs this instance.
        /// </summary>
        protected override void Run()
        {
            // Its CorrelationId prefixes every service log line for this run and ties them to the
            // audit entries it creates.
            var customLogBuilder = new LogAuditHelper("Logging Service", "Plugin Checker Worker", null);

            // Start timer
            customLogBuilder.StartTimer();

            // Load plugins
            var plugins =
                 new SearchFieldPluginHelper(CurrentUser, _settings.ConnectionString);

            // Failures from all four loaders are gathered here so they can be reported together
            // and deduplicated by file name.
            var notLoadedPlugins = new List<PluginLoadingError>();

            // Get Plugins
            
            var singleValues = plugins.GetSingelValuePlugins(
                _searchFieldExpressionTypesPluginFolderValue, out var loadFailures);
            // The same out variable is reused by each loader; a null value means that loader
            // reported no failures.
            if (loadFailures != null)
            {
                notLoadedPlugins.AddRange(loadFailures);
            }

            var multiValues = plugins.GetMultipleValuesPlugins(
                _searchFieldExpressionTypesPluginFolderValue, out loadFailures);
            if (loadFailures != null)
            {
                notLoadedPlugins.AddRange(loadFailures);
            }

            var messageBody = plugins.GetContextBodyPlugins(
                _searchFieldExpressionTypesPluginFolderValue, out loadFailures);
            if (loadFailures != null)
            {
                notLoadedPlugins.AddRange(loadFailures);
            }

            var messageBodyMulti = plugins.GetContextBodyMultiplePlugins(
                _searchFieldExpressionTypesPluginFolderValue, out loadFailures);
            if (loadFailures != null)
            {
                notLoadedPlugins.AddRange(loadFailures);
            }


            // Failures are logged before merging; afterwards, plugins whose PluginGUID already
            // appears in the processing list are skipped, so repeated runs do not add the same
            // plugin twice.
            LogNotLoadedPlugins(customLogBuilder, notLoadedPlugins);


            // Add the loaded plugins that are not already in the processing list
            _processingPlugins.AddRange(
            plugins.AddToSearchFieldExpressionBaseType(
                singleValues,
                multiValues,
                messageBody,
                messageBodyMulti).Where(p =>
                    !_processingPlugins.Any(e => e.Plugin.PluginGUID == p.Plugin.PluginGUID)));

            // Init them
            plugins.RegisterPlugins(ref _processingPlugins, false);
        }

        /// <summary>
        /// Logs the not loaded plugins.
        /// </summary>
        /// <param name="logAuditHelper">The log audit helper.</param>
        /// <param name="notLoadedPluginInstances">The not loaded plugin instances.</param>
        private void LogNotLoadedPlugins(LogAuditHelper logAuditHelper, List<PluginLoadingError> notLoadedPluginInstances)
        {
            // A null list is treated as no failures.
            if (notLoadedPluginInstances != null)
            {
                // Use set to dedupe
                var filenames = new HashSet<string>();

                // The HashSet keeps only the first entry per file name, so a file that failed in
                // several loaders is reported once, using that first entry's exception.
                foreach (var instance in notLoadedPluginInstances)
                {
                    // Only add if success (Success is set if filename added, false if identical filename)
                    if (filenames.Add(instance.Filename))
                    {
                        // Collects distinct loader messages so the detailed error shows each
                        // message once.
                        var exceptionList = new List<string>();

                        // Add exceptions in order to report exceptions with entire exception error messages, not just "LoadException"
                        if (instance.Exception.GetType() == typeof(ReflectionTypeLoadException))
                        {
                            // The exact type is compared, so only a ReflectionTypeLoadException
                            // itself, not a derived type, has its loader exceptions expanded.
                            foreach (var loaderException in ((ReflectionTypeLoadException)instance.Exception).LoaderExceptions)
                            {
                                var message = string.Format("{0}", loaderException.Message);
                                // The detail list skips repeated messages, but each loader
                                // exception is still written to the service log below, repeats
                                // included.
                                if (!exceptionList.Contains(message))
                                {
                                    exceptionList.Add(message);
                                }

                                //Add to service log
                                LogError(string.Format("{0} {1}", logAuditHelper.CorrelationId, message), instance.Exception);
                            }
                        }

                        string completeMessage;
                        // Aggregate throws on an empty sequence, so it is called only when
                        // messages exist; for messages "A" and "B" it yields "A, B".
                        if (exceptionList.Count > 0)
                        {
                            completeMessage = string.Format("Could not load Search Field plugin \"{0}\" from file \"{1}\"! Error: {2}, Detailed Error: {3}", instance.Instance, instance.Filename, instance.Exception.Message, exceptionList.Aggregate((current, next) => current + ", " + next));
                        }
                        else
                        {
                            completeMessage = string.Format("Could not load Search Field plugin \"{0}\" from file \"{1}\"! Error: {2}", instance.Instance, instance.Filename, instance.Exception.Message);
                        }

                        // Each distinct failing file produces one fatal log line and one audit
                        // entry with Error status and Critical level.
                        LogFatal(string.Format("{0} {1}", logAuditHelper.CorrelationId, completeMessage), instance.Exception);

                        // Save an audit log entry for the error
                        auditManager.Save(logAuditHelper.CreateLog(completeMessage, LogAuditStatus.Error, LogAuditLevel.Critical));
                    }
                }

            }
        }

        #endregion
    }

}
