/*
 * The constructor checks that the AlarmPluginsFolder system parameter exists and names a reachable
 * folder, throwing ArgumentException if not, and then runs a first Sync. Each Sync reloads the
 * plugin DLLs into the shared settings' AlarmPlugins and writes a fatal audit entry for each file
 * that failed to load. It then matches the loaded plugins against the stored alarm rows.
 */
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Plugins.Core.Alarms.Interfaces;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using VALRITO.Libraries.Common.Assemblies;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CYNOVIK.Service.MonitoringService
{
    /// <summary>
    /// Loads the alarm plugins from the AlarmPluginsFolder and registers each as an alarm: a new
    /// plugin gets an alarm row, a known one (same PluginGUID) has its plugin-defined fields and
    /// settings refreshed, and every loaded plugin learns the id of its alarm. The shape of
    /// CustomFieldPluginSyncer, for alarms.
    /// </summary>
    public class AlarmPluginSyncer
    {
        private readonly AlarmManager alarmManager;
        private readonly AuditManager auditManager;
        private readonly SystemParameterManager systemParameterManager;
        private readonly SystemParameter alarmPluginsFolderValue;
        /// <summary>
        /// Sync replaces AlarmPlugins on this object. Only the value passed at construction is
        /// kept, not the ref parameter itself.
        /// </summary>
        private ExtendedServiceSettings _settings;

        public AlarmPluginSyncer(string currentUser, ref ExtendedServiceSettings settings, LogAuditHelper logAuditHelper)
        {
            _settings = settings;
            this.systemParameterManager = new SystemParameterManager(settings.ConnectionString, currentUser);
            this.alarmManager = new AlarmManager(settings.ConnectionString, currentUser);
            this.auditManager = new AuditManager(settings.ConnectionString, currentUser);

            // A null result ends construction here, before the folder check or any plugin load.
            this.alarmPluginsFolderValue = this.systemParameterManager.GetByKey(SystemParameterKeys.AlarmPluginsFolder);
            if (this.alarmPluginsFolderValue == null)
            {
                throw new ArgumentException("AlarmPluginsFolder can not/should not be null.");
            }
            if (!Directory.Exists(this.alarmPluginsFolderValue.Value))
            {
                throw new ArgumentException(string.Format("Folder '{0}' does not exist or is not accessible for the service. Make sure that the systemparameter AlarmPluginsFolder points to a valid accessible folder for plugins.", this.alarmPluginsFolderValue.Value));
            }

            this.auditManager.Save(string.Format("Alarm plugin folder found {0}.", this.alarmPluginsFolderValue.Value), LogAuditLevel.Information);
            // Running the first sync inside the constructor means a constructed syncer has already
            // loaded and registered its plugins; firstRun only adds the trace line with the plugin
            // count.
            Sync(logAuditHelper, true);
        }

        public bool Sync(LogAuditHelper logAuditHelper, bool firstRun = false)
        {
            List<PluginLoadingError> notLoaded;
            // Each call replaces the whole list, so a DLL removed from the folder drops out of it.
            // Files that fail to load are reported through notLoaded rather than stopping the
            // sync.
            this._settings.AlarmPlugins = Plugins.GetPluginsSafe<IAlarmPluginBase>(this.alarmPluginsFolderValue.Value, out notLoaded, "*.dll");
            foreach (var error in notLoaded)
            {
                string message = string.Format("Could not load Alarm plugin \"{0}\" from file \"{1}\"! Error: {2}", error.Instance, error.Filename, error.Exception.Message);
                Trace.WriteLine(message);
                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Faulted, LogAuditLevel.Fatal));
            }
            if (firstRun)
            {
                Trace.WriteLine(string.Format("Gallerel Monitoring Service: Number of alarm plugins found '{0}'", this._settings.AlarmPlugins.Count));
            }

            RegisterAlarmPlugins();
            // There is no false path here: the method returns true once registration has run.
            return true;
        }

        private void RegisterAlarmPlugins()
        {
            // Stored alarms are read once per sync and searched in memory. Rows saved below are
            // not added to this list, so plugins sharing a PluginGUID are each matched against the
            // rows as they were first read.
            var dbItems = alarmManager.GetAll(-1, -1, "");
            foreach (var plugin in this._settings.AlarmPlugins)
            {
                // The two option interfaces share nothing beyond IAlarmPluginBase, so both casts
                // are tried. For other plugin kinds both are null, and the option fields become
                // null.
                var specific = plugin as IAlarmPluginSpecificOptions;
                var specificDistribution = plugin as IAlarmPluginSpecificOptionsDistribution;
                // Rows without an Assembly never match. Matching is by PluginGUID alone, so a new
                // version of a plugin updates its existing row.
                var dbItem = dbItems.FirstOrDefault(d => d.Assembly != null && d.Assembly.PluginGUID == plugin.PluginGUID);
                if (dbItem == null)
                {
                    dbItem = alarmManager.Save(new Alarm
                    {
                        Name = plugin.Name,
                        Description = plugin.Description,
                        Assembly = new AlarmAssembly { PluginGUID = plugin.PluginGUID, Version = plugin.Version },
                        Settings = plugin.Settings,
                        SettingsSchema = plugin.SettingsSchema,
                        UsingStylesheet = plugin.UsingStylesheet,
                        SpecificOptions = specific?.SpecificOptions ?? specificDistribution?.SpecificOptions,
                        SpecificOptionsSchema = specific?.SpecificOptionsSchema ?? specificDistribution?.SpecificOptionsSchema
                    });
                }
                else
                {
                    // The plugin converts the stored settings to its current form. A separate Save
                    // runs only when the result differs from the stored string; for example,
                    // returning the stored text unchanged skips it.
                    string settings = plugin.UpdateSettings(dbItem.Settings);
                    if (string.Compare(dbItem.Settings, settings) != 0)
                    {
                        dbItem.Settings = settings;
                        dbItem = alarmManager.Save(dbItem);
                    }
                    // These plugin-defined fields are overwritten on every sync and written by
                    // UpdatePlugin; Description is left as stored.
                    dbItem.Name = plugin.Name;
                    dbItem.SettingsSchema = plugin.SettingsSchema;
                    dbItem.UsingStylesheet = plugin.UsingStylesheet;
                    dbItem.SpecificOptionsSchema = specific?.SpecificOptionsSchema ?? specificDistribution?.SpecificOptionsSchema;
                    // Stored options pass through whichever interface the plugin implements; with
                    // neither, they become null.
                    dbItem.SpecificOptions = specific != null ? specific.UpdateSpecificOptions(dbItem.SpecificOptions) : specificDistribution?.UpdateSpecificOptions(dbItem.SpecificOptions);
                    dbItem.Assembly.Version = plugin.Version;
                    dbItem = alarmManager.UpdatePlugin(dbItem);
                }
                // The saved or updated row must carry an AlarmId; a null id makes Value throw
                // InvalidOperationException.
                plugin.AlarmPluginId = dbItem.AlarmId.Value;
            }
        }
    }
}
