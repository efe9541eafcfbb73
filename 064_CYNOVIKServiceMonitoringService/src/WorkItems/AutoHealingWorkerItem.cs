using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    /// <summary>
    /// Worker that will execute the restart of source on reception of auto healing action
    /// </summary>
    public class AutoHealingWorkerItem : IMWorkItem
    {
        private ExtendedServiceSettings _settings;
        /// <summary>
        /// The dictionary with source synchronizers, we need to stop a source thread to prepare for restart
        /// </summary>
        private Dictionary<int, SourceSynchronizerWorkerItem> _sourceSynchronizerWorkerItems;

        /// <summary>
        /// Constructs the worker
        /// </summary>
        /// <param name="interval">The work interval</param>
        /// <param name="currentUser">The current user of the process</param>
        /// <param name="settings">The service settings</param>
        /// <param name="sourceSynchronizerWorkerItems">The dictionary with source synchronizers, we need to stop a source thread to prepare for restart</param>
        public AutoHealingWorkerItem(double interval, string currentUser, ref IServiceSettings settings, ref Dictionary<int, SourceSynchronizerWorkerItem> sourceSynchronizerWorkerItems) : base(interval, currentUser, ref settings)
        {
            // The same dictionary instance is kept, not copied, so synchronizers added or removed
            // by its owner stay visible here.
            _sourceSynchronizerWorkerItems = sourceSynchronizerWorkerItems;
            WorkItemName = "AutoHealingWorkerItem";
            _settings = (ExtendedServiceSettings)settings;
        }

        /// <summary>
        /// The work logic, check tasks and execute them
        /// </summary>
        protected override void Run()
        {
            // Skipped entirely when the licence key is invalid.
            if (IsSerialKeyValid)
            {
                LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Auto Healing Worker");
                string message = string.Empty;
                try
                {
                    logAuditHelper.StartTimer();
                    // A new helper is built on every tick, so no state carries over between runs
                    // except the shared synchronizer dictionary.
                    AutoHealingsHelper autoHealingsHelper = new AutoHealingsHelper(_settings.ConnectionString, CurrentUser, auditManager, logAuditHelper, ref _sourceSynchronizerWorkerItems);
                    autoHealingsHelper.Run();
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the audit log, while LogError below gets the
                    // exception object separately.
                    message = string.Format("Failed while auto healing, '{0}'", ex.ToString());
                    auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
                    // Errors are swallowed so the timer keeps firing; a failing action is retried
                    // on the next interval.
                    LogError(string.Format("Failed while auto healing"), ex);
                }
            }
        }

    }
}
