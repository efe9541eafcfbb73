using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts.Repositories.Utils;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.LoggingService.Helpers;
using CYNOVIK.Service.LoggingService.MSMQHandling;
using CYNOVIK.Service.LoggingService.Models;
using CYNOVIK.Libraries.Model.Log;

namespace CYNOVIK.Service.LoggingService.WorkItems
{
    /// <summary>
    /// Description:
    /// - currentDateMessageProcessing 
    ///     - is always the date for the BizTalk database  
    ///       that the message must be saved to
    ///     - is only changed on 
    ///         - service startup
    ///         - midnight
    ///         - not on each refresh sleep 
    ///           (MSMQ-sleep 30 sec or so)
    ///     - if a message is not found on updated
    ///       database this means that
    ///       - it is in the previous database
    ///         which is never updated/polled for 
    ///         new events AFTER midnight processing
    ///     - messages are always save to the database matching
    ///       the "time stamp" property in the message itself
    /// - ActvieDatabase
    ///     - DailyID is set to todays date
    /// </summary>
    /// <seealso cref="IM.Libraries.Service.Contracts.IMWorkItem" />
    internal class MessageProcessingHistoricalWorkItem : IMWorkItem
    {
        /// <summary>
        /// A batch smaller than this ends the loop for the current database.
        /// </summary>
        readonly int batchSize;

        readonly int daysToKeepMessageEventsDefault;
        readonly int daysToKeepMessageDataDefault;
        readonly List<Gallerel.Service.LoggingService.Models.ProcessingPlugin> _processingPlugins;
        IServiceSettings _settings;
        DateTime lastCountEventCheck;

        internal MessageProcessingHistoricalWorkItem(double interval, string currentUser, ref IServiceSettings settings, ref List<Gallerel.Service.LoggingService.Models.ProcessingPlugin> processingPlugins)
            : base(interval, currentUser, ref settings)
        {
            _settings = settings;
            _processingPlugins = processingPlugins;

            this.WorkItemName = "MessageProcessingHistoricalWorkItem";

            lastCountEventCheck = DateTime.MinValue;

            SystemParameter sysPara = this.systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingBatchSize);

            // Both a missing key and a non-numeric value stop construction.
            if (sysPara == null || !int.TryParse(sysPara.Value, out this.batchSize))
            {
                throw new ArgumentException("Gallerel Logging Service: Batch size value is not a valid int.");
            }

            SystemParameter daysToKeepMessageEventsDefaultSetting = this.systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageEventsDefault);
            SystemParameter daysToKeepMessageDataDefaultSetting = this.systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageDataDefault);

            if (daysToKeepMessageEventsDefaultSetting == null ||
                !int.TryParse(daysToKeepMessageEventsDefaultSetting.Value, out this.daysToKeepMessageEventsDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageEventsDefault value is not a valid int.");
            }

            if (daysToKeepMessageDataDefaultSetting == null ||
                !int.TryParse(daysToKeepMessageDataDefaultSetting.Value, out this.daysToKeepMessageDataDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageDataDefault value is not a valid int.");
            }

            // Since this do not make sense, log issue as well
            if (this.daysToKeepMessageDataDefault > this.daysToKeepMessageEventsDefault)
            {
                LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Message Processing Worker", null);
                string message =
                    String.Format(
                        "Invalid configuration detected. DaysToKeepMessageDataDefault ({0}) is higher then DaysToKeepMessageEventsDefault ({1}). Message body data will anyway be deleted after {1} days.",
                        daysToKeepMessageDataDefault, daysToKeepMessageEventsDefault);

                LogWarning(message);
                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success_with_comments, LogAuditLevel.Warning));
            }
        }

        protected override void Run()
        {
            if (this.IsSerialKeyValid == false) return;

            // This uses LogDatabases with CheckAvailability. The active work item uses
            // LogDatabasesManager with IsAvailable.
            LogDatabases manager =
                new LogDatabases(_settings.ConnectionString, this.CurrentUser);

            int count;

            var cacheKey = ((ExtendedServiceSettings)_settings).CacheKey_SearchFieldsInMessageTypes_Historical;

            LogInformation("Run Processing messages Historical");

            // Non-active databases are processed newest first by StartDate, so recent days are
            // served before older ones.
            var logDatabases = manager.SelectAllNoneActive(false).OrderByDescending(lt => lt.StartDate).ToList();

            RepositoryBindingHelper repositoryBindingHelper = new RepositoryBindingHelper(ref _settings, this.CurrentUser);

            MessageProcessingHelper messageProcessingHelper =
                new MessageProcessingHelper(ref _settings, this.CurrentUser, false, repositoryBindingHelper);

            bool dateCached = false;

            // A pause or stop request only breaks the inner loops. Each remaining database is
            // still visited and breaks at once while the request stands.
            foreach (LogDatabase logDatabase in logDatabases)
            {
                // 1. Do a ups to get latest events
                do
                {
                    // 3. Check if we are in service and want this action to be paused
                    if (this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.PauseRequested ||
                         this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.StopRequested)
                    {
                        // Leaves only this database's loop. The foreach moves on to the next
                        // database.
                        break; // Exit do .. while
                    }

                    // ..............................
                    // Check database health
                    // ..............................
                    if (manager.CheckAvailability(logDatabase))
                    {
                        // 2. Process the batch
                        count = messageProcessingHelper.ProcessEvents(
                            cacheKey,
                            batchSize,
                            this.daysToKeepMessageEventsDefault,
                            this.daysToKeepMessageDataDefault,
                            _processingPlugins,
                            logDatabase);

                        GC.Collect();
                        GC.Collect();

                        LogInformation
                            (
                                count > 0 ? "Completed Processing events - Found events to process" : "Completed Processing events - No more events to process"
                            );
                    }
                    else
                    {
                        LogError(String.Format("Log database is not available and events cannot be processed {0}", logDatabase.DatabaseOnServerToString()));

                        // An unavailable database is skipped for this run. The remaining databases
                        // are still processed.
                        break; // Exit do .. while
                    }
                } while (count == batchSize);

                // Check every 6 hours 
                // since this is a historical database we should not have
                // to update this too high frequent
                if (this.lastCountEventCheck < DateTime.Now.AddHours(-6))
                {
                    dateCached = true;

                    do
                    {
                        // 3. Check if we are in service and want this action to be paused
                        if (this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.PauseRequested ||
                             this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.StopRequested)
                        {
                            break; // Exit do .. while
                        }

                        // ..............................
                        // Check database health
                        // ..............................
                        if (manager.CheckAvailability(logDatabase))
                        {
                            // 2. Process the batch
                            count = messageProcessingHelper.ProcessCountEvents(
                                batchSize,
                                this.daysToKeepMessageEventsDefault,
                                this.daysToKeepMessageDataDefault,
                                logDatabase);

                            GC.Collect();
                            GC.Collect();

                            LogInformation
                                (
                                    count > 0 ? "Completed Processing events to be counted - Found events to process" : "Completed Processing events to be counted - No more events to process"
                                );
                        }
                        else
                        {
                            LogError(String.Format("Log database is not available and events cannot be counted {0}", logDatabase.DatabaseOnServerToString()));

                            break; // Exit do .. while
                        }
                    } while (count == batchSize);
                }
            }

            // The check time is recorded only after all databases are done, and only if a count
            // pass ran. This keeps the six-hour window from closing partway through the list.
            if (dateCached) this.lastCountEventCheck = DateTime.Now;
        }
    }
}
