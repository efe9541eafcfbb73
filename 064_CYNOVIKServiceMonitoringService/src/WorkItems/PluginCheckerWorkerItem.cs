/*
 * Syncs alarm and custom field plugins on each run. The constructor builds one AlarmPluginSyncer
 * and one CustomFieldPluginSyncer, passing both the settings field by reference and a
 * LogAuditHelper started there. When IsSerialKeyValid holds, each Run creates a fresh
 * LogAuditHelper and calls Sync on the alarm syncer, then on the custom field syncer, passing
 * false to both.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using System;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    /// <summary>
    /// Worker that checks when plugin updates are available and updates the plugins
    /// </summary>
    class PluginCheckerWorkerItem : IMWorkItem
    {
        private ExtendedServiceSettings _settings;
        private AlarmPluginSyncer _alarmPluginSyncer;

        private CustomFieldPluginSyncer _customFieldPluginSyncer;

        /// <summary>
        /// Plugin checker Worker Item
        /// </summary>
        /// <param name="interval">Work Interval</param>
        /// <param name="currentUser">Who should log this work</param>
        /// <param name="settings">Current Settings</param>
        internal PluginCheckerWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = "PluginCheckerWorkerItem";
            // The cast throws if settings is not an ExtendedServiceSettings.
            _settings = (ExtendedServiceSettings)settings;
            LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Plugin Checker Worker");
            logAuditHelper.StartTimer();
            _alarmPluginSyncer = new AlarmPluginSyncer(currentUser, ref _settings, logAuditHelper);
            _customFieldPluginSyncer = new CustomFieldPluginSyncer(currentUser, ref _settings, logAuditHelper);
        }

        /// <summary>
        /// Checks for plugin updates
        /// </summary>
        protected override void Run()
        {
            if (IsSerialKeyValid)
            {
                try
                {
                    // A new helper per run, separate from the one given to the syncers at
                    // construction.
                    LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Plugin Checker Worker");
                    logAuditHelper.StartTimer();
                    // Both calls share one try block, so if the alarm sync throws, the custom
                    // field sync is skipped for this run, and the exception is saved at Error
                    // level.
                    _alarmPluginSyncer.Sync(logAuditHelper, false);
                    _customFieldPluginSyncer.Sync(logAuditHelper, false);

                }
                catch (Exception ex)
                {
                    auditManager.Save(string.Format("Gallerel Monitoring Service: {0}", ex.ToString()), LogAuditLevel.Error);
                }
            }
        }

    }
}
