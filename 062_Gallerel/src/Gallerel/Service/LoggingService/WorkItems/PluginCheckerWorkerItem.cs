/*
 * A periodic work item that loads search field expression plugins from a folder named by a system
 * parameter and merges them into a plugin list it shares with its creator. The constructor
 * resolves that folder. If the stored path exists it is used as is. Otherwise the code tries to
 * remap an older "IM Logging Service" layout, and if that fails it falls back to a "plugins"
 * folder next to the entry assembly, creating it when needed. Each Run fetches four kinds of
 * plugins, gathers their load errors, and logs each failing file once. It then appends plugins
 * whose PluginGUID is new and registers the whole shared list.
 */
using CYNOVIK.Libraries.Service;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using CYNOVIK.Libraries.Utils.Helpers;
using Gallerel.Service.LoggingService.Helpers;
using Gallerel.Service.LoggingService.Models;
using VALRITO.Libraries.Service.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Libraries.Common.Assemblies;
using System.IO;

namespace Gallerel.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Plugin Checker Worker
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    class PluginCheckerWorkerItem : IMWorkItem
    {
        /// <summary>
        /// This holds the same list object the creator passed in, so plugins added by Run are
        /// visible to the creator.
        /// </summary>
        List<ProcessingPlugin> _processingPlugins;
        private IServiceSettings _settings;

        /// <summary>
        /// Search Field Expression Types plugin folder value
        /// </summary>
        private string _searchFieldExpressionTypesPluginFolderValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginCheckerWorkerItem"/> class.
        /// </summary>
        internal PluginCheckerWorkerItem(double interval, string currentUser, ref IServiceSettings settings, ref List<ProcessingPlugin> processingPlugins)
            : base(interval, currentUser, ref settings)
        {
            _settings = settings;
            _processingPlugins = processingPlugins;

            // Reflection yields the declaring class, so the name is "PluginCheckerWorkerItem".
            WorkItemName = System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name;

            var searchFieldExpressionTypesPluginFolder = systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder);

            // A missing parameter is fatal here, but a parameter whose path does not exist is
            // repaired below instead.
            if (searchFieldExpressionTypesPluginFolder == null)
                throw new ArgumentException("Gallerel Logging Service: SearchFieldExpressionTypesPluginFolder can not/should not be null.");

            _searchFieldExpressionTypesPluginFolderValue = searchFieldExpressionTypesPluginFolder.Value;
            bool foundFolder = Directory.Exists(_searchFieldExpressionTypesPluginFolderValue);

            if (!foundFolder)
            {
                // Try to update if Gallerel v 4.

                foundFolder = UpdatePluginsFolderToGallerel5from4(foundFolder);

                if (!foundFolder)
                {
                    // In this fallback branch only the fetched parameter object's Value changes;
                    // no Save call follows.
                    searchFieldExpressionTypesPluginFolder.Value = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "plugins");

                    if (!Directory.Exists(searchFieldExpressionTypesPluginFolder.Value))
                    {
                        Directory.CreateDirectory(searchFieldExpressionTypesPluginFolder.Value);
                    }

                    _searchFieldExpressionTypesPluginFolderValue = searchFieldExpressionTypesPluginFolder.Value;
                }
            }
        }

        /// <summary>
        /// Example: a stored path of C:\Svc\IM Logging Service\plugins has the parent C:\Svc\IM
        /// Logging Service. That matches, so the candidate path becomes C:\Svc\Logging
        /// Service\plugins. If the candidate exists it is saved and used. When the parent name does
        /// not match, the incoming foundFolder is returned unchanged.
        /// </summary>
        private bool UpdatePluginsFolderToGallerel5from4(bool foundFolder)
        {
            String rootPath = Path.GetDirectoryName(_searchFieldExpressionTypesPluginFolderValue);

            if (Strings.Compare(Path.GetFileName(rootPath), "IM Logging Service", true))
            {

                rootPath = Path.GetDirectoryName(rootPath);

                string maybeCorrectPath = Path.Combine(rootPath, "Logging Service", "plugins");

                foundFolder = Directory.Exists(maybeCorrectPath);

                if (foundFolder)
                {
                    // The parameter is fetched again here instead of reusing the constructor's
                    // instance, and it is saved with a new sequential Guid.
                    var param = systemParameterManager.GetByKey(SystemParameterKeys.SearchFieldExpressionTypesPluginFolder);

                    param.Value = maybeCorrectPath;

                    systemParameterManager.Save(param, SequentialGuid.NewSequentialGuid());

                    _searchFieldExpressionTypesPluginFolderValue = maybeCorrectPath;
                }
            }

            return foundFolder;
        }

        protected override void Run()
        {
            // This supplies the correlation id that prefixes every log line, and it builds the
            // audit records saved for load failures.
            var logAuditHelper = new LogAuditHelper("Logging Service", "Plugin Checker Worker", null);
            logAuditHelper.StartTimer();

            SearchFieldPluginHelper pluginHelper = new SearchFieldPluginHelper(CurrentUser, _settings.ConnectionString);

            List<PluginLoadingError> notLoadedPluginInstances = new List<PluginLoadingError>();
            // This is reused as the out target for all four loader calls. A null result is
            // skipped, and any other result is appended to the combined error list.
            List<PluginLoadingError> _notLoadedPluginInstances;

            var processingPlugins = pluginHelper.GetSingelValuePlugins(_searchFieldExpressionTypesPluginFolderValue, out _notLoadedPluginInstances);
            if (_notLoadedPluginInstances != null)
                notLoadedPluginInstances.AddRange(_notLoadedPluginInstances);


            var multiplevaluesProcessingPlugins = pluginHelper.GetMultipleValuesPlugins(_searchFieldExpressionTypesPluginFolderValue, out _notLoadedPluginInstances);
            if (_notLoadedPluginInstances != null)
                notLoadedPluginInstances.AddRange(_notLoadedPluginInstances);


            var bodyProcessingPlugins = pluginHelper.GetContextBodyPlugins(_searchFieldExpressionTypesPluginFolderValue, out _notLoadedPluginInstances);
            if (_notLoadedPluginInstances != null)
                notLoadedPluginInstances.AddRange(_notLoadedPluginInstances);


            var bodyMultipleValuesProcessingPlugins = pluginHelper.GetContextBodyMultiplePlugins(_searchFieldExpressionTypesPluginFolderValue, out _notLoadedPluginInstances);
            if (_notLoadedPluginInstances != null)
                notLoadedPluginInstances.AddRange(_notLoadedPluginInstances);

            LogNotLoadedPlugins(logAuditHelper, notLoadedPluginInstances);

            // Only plugins whose PluginGUID is not already in the shared list are appended, so
            // repeated runs do not add the same plugin twice. Every existing entry must have a
            // non-null Plugin, or the comparison throws.
            _processingPlugins.AddRange(
                pluginHelper.AddToSearchFieldExpressionBaseType(processingPlugins, multiplevaluesProcessingPlugins, bodyProcessingPlugins, bodyMultipleValuesProcessingPlugins)
                .Where(p => !_processingPlugins.Any(e => e.Plugin.PluginGUID == p.Plugin.PluginGUID)));

            // Registration covers the whole shared list, including entries added by earlier runs.
            pluginHelper.RegisterPlugins(ref _processingPlugins, false);
        }

        private void LogNotLoadedPlugins(LogAuditHelper logAuditHelper, List<PluginLoadingError> notLoadedPluginInstances)
        {
            if (notLoadedPluginInstances != null)
            {
                HashSet<string> hashset = new HashSet<string>();

                foreach (var item in notLoadedPluginInstances)
                {

                    // HashSet.Add returns false for a filename already seen. A file that failed in
                    // several loader calls therefore produces one fatal log and one audit record.
                    if (hashset.Add(item.Filename))
                    {
                        List<string> loaderExceptions = new List<string>();

                        // The type check is exact, so a subclass of ReflectionTypeLoadException is
                        // reported without its loader details.
                        if (item.Exception.GetType() == typeof(ReflectionTypeLoadException))
                        {
                            ReflectionTypeLoadException Exception = (ReflectionTypeLoadException)item.Exception;

                            // ReflectionTypeLoadException 
                            foreach (Exception rle in Exception.LoaderExceptions)
                            {
                                var loaderExceptionMessage = String.Format("{0}", rle.Message);

                                if (!loaderExceptions.Contains(loaderExceptionMessage))
                                {
                                    loaderExceptions.Add(loaderExceptionMessage);
                                }

                                // Every loader exception is logged, including repeats; only the
                                // detail list below is de-duplicated.
                                LogError(String.Format("{0} {1}", logAuditHelper.CorrelationId, loaderExceptionMessage), item.Exception);
                            }
                        }

                        string message = null;

                        if (loaderExceptions.Count > 0)
                        {
                            // Example: loader messages "A", "B", "A" give the detail "A, B".
                            // Aggregate is safe here because Count > 0.
                            message = String.Format("Could not load Search Field plugin \"{0}\" from file \"{1}\"! Error: {2}, Detailed Error: {3}", item.Instance, item.Filename, item.Exception.Message, loaderExceptions.Aggregate((current, next) => current + ", " + next));
                        }
                        else
                        {
                            message = String.Format("Could not load Search Field plugin \"{0}\" from file \"{1}\"! Error: {2}", item.Instance, item.Filename, item.Exception.Message);
                        }

                        LogFatal(String.Format("{0} {1}", logAuditHelper.CorrelationId, message), item.Exception);

                        // Each failing file also gets a Failed, Critical audit record carrying the
                        // same message.
                        auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failed, LogAuditLevel.Critical));
                    }
                }
            }
        }
    }
}
