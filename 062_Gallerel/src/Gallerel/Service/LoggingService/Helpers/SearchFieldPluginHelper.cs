/*
 * Loads search field expression type plugins of four interface kinds from a folder, wraps them as
 * ProcessingPlugin entries and reconciles them with the expression type rows kept by
 * SearchFieldManager. The expected order is to call the Get*Plugins methods, pass their results to
 * AddToSearchFieldExpressionBaseType, then hand that list to RegisterPlugins. RegisterPlugins
 * matches plugins to rows by PluginGUID, inserts new ones, updates changed ones (rewriting stored
 * expressions for context-body kinds), links each loaded plugin to its row and audits rows whose
 * plugin was not loaded. With isTest set, nothing is written to the database, but linking still
 * happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Net.Mail;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes;
using CYNOVIK.Libraries.Plugins.Core.SearchFieldExpressionTypes.Interfaces;
using VALRITO.Libraries.Common.Assemblies;
using VALRITO.Libraries.Common.Generic;
using Gallerel.Service.LoggingService.Models;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.DAL.Config;
using SearchFieldExpressionType = CYNOVIK.Libraries.Model.Config.SearchFieldExpressionType;

namespace Gallerel.Service.LoggingService.Helpers
{
    /// <summary>
    /// Each instance keeps one SearchFieldManager for expression type reads and writes; the user
    /// and connection string are also kept to create SearchFieldExpressions and AuditManager
    /// instances on demand.
    /// </summary>
    public class SearchFieldPluginHelper
    {
        private string _currentUser;
        private string _connectionString;
        private SearchFieldManager _searchFieldManager;

        public SearchFieldPluginHelper(string currentUser, string connectionString)
        {
            this._currentUser = currentUser;
            this._connectionString = connectionString;

            _searchFieldManager = new SearchFieldManager(connectionString, currentUser);

        }

        /// <summary>
        /// Delegates to Plugins.GetPluginsSafe for ISearchFieldExpressionType; the loaded instances
        /// are returned and load problems come back through the out list. The next three methods
        /// follow the same pattern for the other three interfaces.
        /// </summary>
        public List<ISearchFieldExpressionType> GetSingelValuePlugins(string searchFieldExpressionTypesPluginFolder, out List<PluginLoadingError> notLoadedPluginInstances)
        {
            var loadedSingelValueSfe = Plugins.GetPluginsSafe<ISearchFieldExpressionType>(searchFieldExpressionTypesPluginFolder, out notLoadedPluginInstances);
            return loadedSingelValueSfe;
        }

        public List<ISearchFieldMultipleValuesExpressionType> GetMultipleValuesPlugins(string searchFieldExpressionTypesPluginFolder, out List<PluginLoadingError> notLoadedPluginInstances)
        {
            var loadedMultipleValueSfe = Plugins.GetPluginsSafe<ISearchFieldMultipleValuesExpressionType>(searchFieldExpressionTypesPluginFolder, out notLoadedPluginInstances);
            return loadedMultipleValueSfe;
        }

        public List<ISearchFieldContextBodyExpressionType> GetContextBodyPlugins(string searchFieldExpressionTypesPluginFolder, out List<PluginLoadingError> notLoadedPluginInstances)
        {
            var loadedContextBodySfe = Plugins.GetPluginsSafe<ISearchFieldContextBodyExpressionType>(searchFieldExpressionTypesPluginFolder, out notLoadedPluginInstances);
            return loadedContextBodySfe;
        }

        public List<ISearchFieldContextBodyMultipleExpressionType> GetContextBodyMultiplePlugins(string searchFieldExpressionTypesPluginFolder, out List<PluginLoadingError> notLoadedPluginInstances)
        {
            var loadedContextBodyMultipleSfe = Plugins.GetPluginsSafe<ISearchFieldContextBodyMultipleExpressionType>(searchFieldExpressionTypesPluginFolder, out notLoadedPluginInstances);
            return loadedContextBodyMultipleSfe;
        }

        /// <summary>
        /// Flattens the four lists into ProcessingPlugin wrappers in a fixed order: single value,
        /// multiple values, context body, then context body multiple. Only Plugin is set here;
        /// SearchFieldExpressionType is filled in later by RegisterPlugins. A null list argument
        /// throws in its foreach.
        /// </summary>
        public List<ProcessingPlugin> AddToSearchFieldExpressionBaseType(List<ISearchFieldExpressionType> pluginSearchFieldSingelValueExpressionTypes, List<ISearchFieldMultipleValuesExpressionType> pluginSearchFieldMultipleValuesExpressionType, List<ISearchFieldContextBodyExpressionType> pluginSearchFieldContextBodyExpressionType, List<ISearchFieldContextBodyMultipleExpressionType> pluginSearchFieldContextBodyMultipleExpressionType)
        {
            var processingPlugins = new List<ProcessingPlugin>();

            foreach (var didoSingel in pluginSearchFieldSingelValueExpressionTypes)
            {
                processingPlugins.Add(new ProcessingPlugin { Plugin = didoSingel });
            }

            foreach (var didoMultiple in pluginSearchFieldMultipleValuesExpressionType)
            {
                processingPlugins.Add(new ProcessingPlugin { Plugin = didoMultiple });
            }

            foreach (var dido in pluginSearchFieldContextBodyExpressionType)
            {
                processingPlugins.Add(new ProcessingPlugin { Plugin = dido });
            }
            foreach (var dido in pluginSearchFieldContextBodyMultipleExpressionType)
            {
                processingPlugins.Add(new ProcessingPlugin { Plugin = dido });
            }

            return processingPlugins;
        }

        /// <summary>
        /// Works on the caller's list in place: loaded entries get their database row attached, and
        /// placeholder entries for missing plugins may be appended, so callers must read the list
        /// again after the call.
        /// </summary>
        public void RegisterPlugins(ref List<ProcessingPlugin> processingPlugins, bool isTest)
        {
            // Get all registrered plugins
            var registeredPlugins = _searchFieldManager.GetAllSearchFieldExpressionTypes(includeDeleted: true);
            // One sequential id is passed to every Insert and Update made during this call,
            // including rewrites of stored expressions.
            Guid registerBatchId = SequentialGuid.NewSequentialGuid();

            // With an empty list, the method goes straight to the missing-plugin step, where every
            // registered, non-deleted row other than the builtin one is reported.
            if (processingPlugins != null && processingPlugins.Count > 0)
            {
                // find new plugins as create them in the db
                // get new plugin instances
                var newPlugins = processingPlugins.Where(processingPlugin => processingPlugin.Loaded && !registeredPlugins.Any(d => d.Assembly.PluginGUID == processingPlugin.Plugin.PluginGUID));
                // newPlugins and updatedPlugins are deferred queries that capture the
                // registeredPlugins variable, so each Count() and foreach re-runs them against
                // whatever list that variable holds at the time.
                if (newPlugins.Count() > 0 && !isTest)
                {
                    foreach (var newPlugin in newPlugins)
                    {
                        // A fresh row is filled from the plugin and inserted; it has no id in
                        // memory, which is why the rows are read again below before linking.
                        SearchFieldExpressionType dbSearchFieldExpressionType = new SearchFieldExpressionType();
                        dbSearchFieldExpressionType = NewOrUpdateSearchFieldExpressionType(dbSearchFieldExpressionType, newPlugin);
                        _searchFieldManager.Insert(dbSearchFieldExpressionType, registerBatchId);
                    }
                }

                // find updated plugins
               // get updated plugin instances
                var updatedPlugins = processingPlugins.Where(processingPlugin => processingPlugin.Loaded && registeredPlugins.Any(expressionType => expressionType.Assembly.PluginGUID == processingPlugin.Plugin.PluginGUID && CheckForChangesInPlugin(processingPlugin, expressionType)));

                if (updatedPlugins.Count() > 0  && !isTest)
                {
                    foreach (var updatedPlugin in updatedPlugins)
                    {
                        // Single throws if more than one row, deleted ones included, has this
                        // GUID, so PluginGUID must be unique in the table.
                        SearchFieldExpressionType dbSearchFieldExpressionType = registeredPlugins.Single(d => d.Assembly.PluginGUID == updatedPlugin.Plugin.PluginGUID);
                        // The row object from registeredPlugins is changed in place and then
                        // saved, so the in-memory list reflects the update too.
                        dbSearchFieldExpressionType = NewOrUpdateSearchFieldExpressionType(dbSearchFieldExpressionType, updatedPlugin);
                        _searchFieldManager.Update(dbSearchFieldExpressionType, registerBatchId);


                        Type baseTypeCntxtBdy = typeof(SearchFieldContextBodyExpressionType);
                        Type baseTypeCntxtBdyMlp = typeof(SearchFieldContextBodyMultipleExpressionType);
                        // The plugin kind is decided by walking the concrete type's base classes,
                        // not by the interfaces it implements.
                        List<Type> list = GetBaseTypes(updatedPlugin.Plugin.GetType());

                        // For a context-body plugin, every stored expression of this type is
                        // passed through UpdateExpression, and only those the plugin changed are
                        // written back. string.Compare here is culture-sensitive and
                        // case-sensitive.
                        if(list.Any(bt => bt == baseTypeCntxtBdy))
                        {
                            var plugin = updatedPlugin.Plugin as ISearchFieldContextBodyExpressionType;

                            var dbSearchFieldExpressionSfeSvc = new SearchFieldExpressions(_connectionString, _currentUser);
                            
                            // SearchFieldExpressionTypeId.Value throws if the row has no id, which
                            // holds for rows read from the database.
                            var searchFieldExpressions = dbSearchFieldExpressionSfeSvc.SelectForSearchFieldExpressionType(dbSearchFieldExpressionType.SearchFieldExpressionTypeId.Value);
                            foreach (var searchFieldExpression in searchFieldExpressions)
                            {
                                string exp = plugin.UpdateExpression(searchFieldExpression.Expression);
                                if (string.Compare(exp, searchFieldExpression.Expression) != 0)
                                {
                                    searchFieldExpression.Expression = exp;
                                    dbSearchFieldExpressionSfeSvc.Update(searchFieldExpression.SearchFieldId, searchFieldExpression, registerBatchId);
                                }
                            }
                            // continue stops the multiple-kind branch below from also running for
                            // the same plugin. Plugins of neither kind get only the row update.
                            continue;
                        }

                        // Same expression rewrite for plugins deriving from the multiple
                        // context-body base class.
                        if (list.Any(bt => bt == baseTypeCntxtBdyMlp))
                        {
                            var plugin = updatedPlugin.Plugin as ISearchFieldContextBodyMultipleExpressionType;

                            var dbSearchFieldExpressionSfeSvc = new SearchFieldExpressions(_connectionString, _currentUser);

                            var searchFieldExpressions = dbSearchFieldExpressionSfeSvc.SelectForSearchFieldExpressionType(dbSearchFieldExpressionType.SearchFieldExpressionTypeId.Value);
                            foreach (var searchFieldExpression in searchFieldExpressions)
                            {
                                string exp = plugin.UpdateExpression(searchFieldExpression.Expression);
                                if (string.Compare(exp, searchFieldExpression.Expression) != 0)
                                {
                                    searchFieldExpression.Expression = exp;
                                    dbSearchFieldExpressionSfeSvc.Update(searchFieldExpression.SearchFieldId, searchFieldExpression, registerBatchId);
                                }
                            }
                            continue;
                        }
                        
                    }
                }

                // Both counts are taken before the variable is reassigned, so they still run
                // against the first read. Re-reading makes newly inserted rows, with their ids,
                // available to the linking loop.
                if (updatedPlugins.Count() > 0 || newPlugins.Count() > 0)
                {
                    // get updated DB records
                    registeredPlugins = _searchFieldManager.GetAllSearchFieldExpressionTypes(includeDeleted: true);
                }


                // Each loaded plugin gets its row and the row id copied onto
                // Plugin.SearchFieldExpressionTypeId. A plugin with no row is left unlinked, for
                // example a new plugin in test mode, since nothing was inserted.
                foreach (ProcessingPlugin processingPlugin in processingPlugins.Where(pp => pp.Loaded))
                {
                    // Link loaded plugins to the db representation
                    SearchFieldExpressionType dbSfe = registeredPlugins.FirstOrDefault(d => d.Assembly.PluginGUID == processingPlugin.Plugin.PluginGUID);
                    if (dbSfe == null) continue;
                    processingPlugin.SearchFieldExpressionType = dbSfe;
                    processingPlugin.Plugin.SearchFieldExpressionTypeId = dbSfe.SearchFieldExpressionTypeId.Value;
                }
            }
            // find missing plugins
            // Get builtin plugin guid
            Guid builtinPlugin = Guid.Parse("1E6E36A2-B76C-48E6-A19E-82606248D627");
            // Missing rows are registered rows that no loaded plugin joins to by GUID, excluding
            // the builtinPlugin GUID. Join yields the same row objects held in registeredPlugins,
            // so Except removes exactly the matched rows. The list can include soft-deleted rows,
            // which are skipped below.
            var missingPlugins = registeredPlugins.Except(
                                    registeredPlugins.Join(processingPlugins.Where(pp => pp.Loaded),
                                        d => d.Assembly.PluginGUID,
                                        p => p.Plugin.PluginGUID,
                                        (d, p) => d)
                                    ).Where(d => d.Assembly.PluginGUID != builtinPlugin).ToList();


            // In test mode, missing rows are neither added to the list nor audited.
            if (missingPlugins != null && missingPlugins.Count > 0 && !isTest)
            {
                foreach (var missingPlugin in missingPlugins)
                {
                    // A soft-deleted row without a plugin is expected and is passed over silently.
                    if (missingPlugin.IsDeleted == true) continue; 

                    // A placeholder entry holding only the row, with Plugin left unset, is
                    // appended unless an entry already links to that row id. Code reading the list
                    // must allow for entries without a plugin.
                    if(!processingPlugins.Any(pp => pp.SearchFieldExpressionType != null && pp.SearchFieldExpressionType.SearchFieldExpressionTypeId == missingPlugin.SearchFieldExpressionTypeId))
                    {
                        processingPlugins.Add(new ProcessingPlugin {  
                            SearchFieldExpressionType = missingPlugin
                        });
                    }
                    string msg = string.Format("Gallerel Logging Service: Missing plugin. There is a custom search field expression type registered in the database but the custom plugin for it was not loaded from the plugins folder set by a systemparameter, either it is not accessible or it does not exist. Values will NOT be extracted for search fields from this missing plugin. Name='{0}', Description='{1}', PluginGuid='{2}', SearchFieldExpressionTypeId='{3}'. Missing values can be re-extracted when and if the root cause to this warning is fixed.",
                            missingPlugin.Name, missingPlugin.Description, missingPlugin.Assembly.PluginGUID, missingPlugin.SearchFieldExpressionTypeId);

                    // One warning audit entry is saved for each missing, non-deleted row on every
                    // call.
                    var auditManager = new AuditManager(_connectionString, _currentUser);
                    auditManager.Save(msg, CYNOVIK.Libraries.Model.Log.LogAuditLevel.Warning);

                }
            }
        }

        /// <summary>
        /// Returns true when the stored row differs from the loaded plugin. For context-body kinds,
        /// the multiple kind checked first, the row's IsActive/IsDeleted flags, Description, Name,
        /// WebSite, Assembly.Version and SettingsSchema are compared. For other kinds, only
        /// Description, Name and the flags are compared. For example, an inactive row whose fields
        /// all match still returns true, so the update path reactivates it.
        /// </summary>
        private static bool CheckForChangesInPlugin(ProcessingPlugin processingPlugin, SearchFieldExpressionType expressionType)
        {
            Type baseTypeCntxtBdy = typeof(SearchFieldContextBodyExpressionType);
            Type baseTypeCntxtBdyMlp = typeof(SearchFieldContextBodyMultipleExpressionType);
            List<Type> list = GetBaseTypes(processingPlugin.Plugin.GetType());

            if (list.Any(bt => bt == baseTypeCntxtBdyMlp))
            {
                var plugin = processingPlugin.Plugin as ISearchFieldContextBodyMultipleExpressionType;

                bool pluginIsChanged = false;
                if (!expressionType.IsActive || expressionType.IsDeleted)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.Description, plugin.Description) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.Name, plugin.Name) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.WebSite, plugin.WebSite) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.Assembly.Version, plugin.Version) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.SettingsSchema, plugin.SettingsSchema) != 0)
                    pluginIsChanged = true;

                return pluginIsChanged;
            }

            if (list.Any(bt => bt == baseTypeCntxtBdy))
            {
                var plugin = processingPlugin.Plugin as ISearchFieldContextBodyExpressionType;

                bool pluginIsChanged = false;
                if (!expressionType.IsActive || expressionType.IsDeleted)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.Description, plugin.Description) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.Name, plugin.Name) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.WebSite, plugin.WebSite) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.Assembly.Version, plugin.Version) != 0)
                    pluginIsChanged = true;
                else if (string.Compare(expressionType.SettingsSchema, plugin.SettingsSchema) != 0)
                    pluginIsChanged = true;

                return pluginIsChanged;
            }

            // Unlike the string.Compare calls above, which are culture-sensitive, these
            // comparisons use ordinal string equality.
            return expressionType.Description != processingPlugin.Plugin.Description
                || expressionType.Name != processingPlugin.Plugin.Name
                || !expressionType.IsActive || expressionType.IsDeleted;
        }

        /// <summary>
        /// Returns the base classes of ptype from nearest to farthest, leaving out ptype itself,
        /// object and any interfaces. For C : B : A : object it returns [B, A], and for a class
        /// deriving directly from object it returns an empty list.
        /// </summary>
        static List<Type> GetBaseTypes(Type ptype)
        {
            List<Type> baseTypes = new List<Type>();

            // Traverse the inheritance chain and add each base type to the list
            if (ptype.BaseType != null && ptype.BaseType != typeof(object))
            {
                baseTypes.Add(ptype.BaseType);
                baseTypes.AddRange(GetBaseTypes(ptype.BaseType));
            }

            return baseTypes;
        }

        /// <summary>
        /// Changes and returns the same instance it was given. Context-body kinds also copy
        /// WebSite, Version and SettingsSchema, while other kinds leave those values as they were.
        /// Every kind gets its GUID, Name and Description copied and is marked active and not
        /// deleted, so updating a soft-deleted row brings it back. The single context-body kind is
        /// checked first here, matching the order used in RegisterPlugins.
        /// </summary>
        private static SearchFieldExpressionType NewOrUpdateSearchFieldExpressionType(SearchFieldExpressionType searchFieldExpressionType, ProcessingPlugin processingPlugin)
        {
            Type baseTypeCntxtBdy = typeof(SearchFieldContextBodyExpressionType);
            Type baseTypeCntxtBdyMlp = typeof(SearchFieldContextBodyMultipleExpressionType);
            List<Type> list = GetBaseTypes(processingPlugin.Plugin.GetType());

            if (list.Any(bt => bt == baseTypeCntxtBdy))
            {
                var plugin = processingPlugin.Plugin as ISearchFieldContextBodyExpressionType;
                searchFieldExpressionType.WebSite = plugin.WebSite;
                searchFieldExpressionType.Assembly.Version = plugin.Version;
                searchFieldExpressionType.SettingsSchema = plugin.SettingsSchema;
            }
            else if (list.Any(bt => bt == baseTypeCntxtBdyMlp))
            {
                var plugin = processingPlugin.Plugin as ISearchFieldContextBodyMultipleExpressionType;
                searchFieldExpressionType.WebSite = plugin.WebSite;
                searchFieldExpressionType.Assembly.Version = plugin.Version;
                searchFieldExpressionType.SettingsSchema = plugin.SettingsSchema;
            }

            searchFieldExpressionType.Assembly.PluginGUID = processingPlugin.Plugin.PluginGUID;
            searchFieldExpressionType.Name = processingPlugin.Plugin.Name;
            searchFieldExpressionType.Description = processingPlugin.Plugin.Description;
            searchFieldExpressionType.IsActive = true;
            searchFieldExpressionType.IsDeleted = false;

            return searchFieldExpressionType;
        }

    }
}
