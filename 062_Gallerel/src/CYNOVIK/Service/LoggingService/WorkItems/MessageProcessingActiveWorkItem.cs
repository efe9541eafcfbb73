/*
 * Processes pending events from the active log database in batches, and at most once every five
 * minutes runs a second batched pass that counts events. The constructor reads the batch size and
 * the default days to keep events and message data from system parameters. It throws if any of
 * these is missing or not an integer, and audits a warning when data would be kept longer than
 * events. Run looks up the active database once per call, then repeats ProcessEvents while a batch
 * comes back full, stopping on a pause or stop request or when the database is unavailable.
 */
using System;
using System.Collections.Generic;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Contracts.Repositories.Utils;
using CYNOVIK.Libraries.Core;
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
    internal class MessageProcessingActiveWorkItem : IMWorkItem
    {
        /// <summary>
        /// Upper bound for each ProcessEvents or ProcessCountEvents call; a call that returns
        /// exactly this many rows triggers another batch.
        /// </summary>
        readonly int batchSize;

        readonly int daysToKeepMessageEventsDefault;
        readonly int daysToKeepMessageDataDefault;
        /// <summary>
        /// Holds the plugin list passed in by the caller, the same list object, and hands it to
        /// every ProcessEvents call.
        /// </summary>
        readonly List<Gallerel.Service.LoggingService.Models.ProcessingPlugin> _processingPlugins;
        IServiceSettings _settings;

        /// <summary>
        /// Time the count pass last started; DateTime.MinValue makes the first Run do a count pass.
        /// </summary>
        DateTime lastCountEventCheck;

        internal MessageProcessingActiveWorkItem(double interval, string currentUser, ref IServiceSettings settings, ref List<Gallerel.Service.LoggingService.Models.ProcessingPlugin> processingPlugin)
            : base(interval, currentUser, ref settings)
        {
            _processingPlugins = processingPlugin;
            _settings = settings;

            this.WorkItemName = "MessageProcessingActiveWorkItem";
            lastCountEventCheck = DateTime.MinValue;

            SystemParameter sysPara = this.systemParameterManager.GetByKey(SystemParameterKeys.MessageProcessingBatchSize);

            // A missing parameter, or one that int.TryParse rejects, throws ArgumentException, so
            // the work item is not created.
            if (sysPara == null || !int.TryParse(sysPara.Value, out this.batchSize))
            {
                throw new ArgumentException("Gallerel Logging Service: Batch size value is not a valid int.");
            }

            SystemParameter daysToKeepMessageEventsDefaultSetting = this.systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageEventsDefault);
            SystemParameter daysToKeepMessageDataDefaultSetting = this.systemParameterManager.GetByKey(SystemParameterKeys.DaysToKeepMessageDataDefault);

            if (daysToKeepMessageEventsDefaultSetting == null || 
                !int.TryParse(daysToKeepMessageEventsDefaultSetting.Value, out this.daysToKeepMessageEventsDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageEventsDefault value is not of a valid integer data type.");
            }

            if (daysToKeepMessageDataDefaultSetting == null ||
                !int.TryParse(daysToKeepMessageDataDefaultSetting.Value, out this.daysToKeepMessageDataDefault))
            {
                throw new ArgumentException("Gallerel Logging Service: DaysToKeepMessageDataDefault value is not of a valid integer data type.");
            }

            // Since this do not make sense, log issue as well
            if (this.daysToKeepMessageDataDefault > this.daysToKeepMessageEventsDefault)
            {
                LogAuditHelper logAuditHelper = new LogAuditHelper("Logging Service", "Message Processing Worker", null);
                string message = string.Format("Invalid configuration detected. DaysToKeepMessageDataDefault ({0}) is higher then DaysToKeepMessageEventsDefault ({1}). Message body data will anyway be deleted after {1} days.", 
                    daysToKeepMessageDataDefault, daysToKeepMessageEventsDefault);

                LogWarning(message);
                // The audit is saved at warning level with a Success_with_comments status, and
                // construction still completes.
                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Success_with_comments, LogAuditLevel.Warning));
            }
        }

        protected override void Run()
        {
            // Returns before any database access when the serial key is invalid.
            if (this.IsSerialKeyValid == false) return;

            LogDatabasesManager manager =
                new LogDatabasesManager(_settings.ConnectionString, this.CurrentUser);

            // Selected once per Run, so a change of active database is picked up only on the next
            // call.
            LogDatabase activeLogDatabase = manager.SelectActiveLogDatabase();

            // Holds the size of the last batch. With a batch size of 500, batches of 500, 500 and
            // 120 give three ProcessEvents calls; if exactly 1000 events were waiting, a third
            // call returning 0 ends the loop.
            int count;

            // A new binding helper and processing helper are built on each Run, both sharing the
            // settings reference.
            RepositoryBindingHelper repositoryBindingHelper = new RepositoryBindingHelper(ref _settings, this.CurrentUser);

            MessageProcessingHelper messageProcessingHelper =
                new MessageProcessingHelper(ref _settings, this.CurrentUser, false, repositoryBindingHelper);

            // The cast throws InvalidCastException unless the settings object is an
            // ExtendedServiceSettings.
            var cacheKey = ((ExtendedServiceSettings)_settings).CacheKey_SearchFieldsInMessageTypes_Active;

            LogInformation("Run Processing events Active");

            // 1. Do a ups to get latest events
            do
            {
                // 3. Check if we failed or made too long
                if (this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.PauseRequested ||
                     this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.StopRequested)
                {
                    // Checked at the top of each batch, so a Pause from the shrink or cleanup work
                    // items takes effect between batches, and a batch that is already running
                    // finishes first.
                    break;
                }
                // ..............................
                // Check database health
                // ..............................
                if (manager.IsAvailable(activeLogDatabase))
                {
                    // 2. Process the batch
                    count = messageProcessingHelper.ProcessEvents(
                        cacheKey,
                        batchSize,
                        this.daysToKeepMessageEventsDefault,
                        this.daysToKeepMessageDataDefault,
                        _processingPlugins,
                        activeLogDatabase);

                    GC.Collect();
                    GC.Collect();

                    LogInformation
                        (
                            count > 0 ? "Completed Processing events - Found events to process" : "Completed Processing events - No more events to process"
                        );
                }
                else
                {
                    LogError(String.Format("Log database is not available and events cannot be processed {0}", activeLogDatabase.DatabaseOnServerToString()));

                    // Leaving here skips the while condition, so a count left from an earlier
                    // batch does not cause another loop.
                    break; // Exit do .. while
                }
            } while (count == batchSize);

            // Check every 5 minutes is enough
            if (this.lastCountEventCheck < DateTime.Now.AddMinutes(-5))
            {
                // Stamped before the count loop starts, so even a pass cut short by a pause
                // request or an unavailable database waits another five minutes before the next
                // try.
                lastCountEventCheck = DateTime.Now;

                // Same batching rule as above: repeats while ProcessCountEvents returns a full
                // batch, and stops on a pause or stop request or an unavailable database.
                do
                {
                    // 3. Check if we failed or made too long
                    if (this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.PauseRequested ||
                        this.State == VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.StopRequested)
                    {
                        break;
                    }
                    // ..............................
                    // Check database health
                    // ..............................
                    if (manager.IsAvailable(activeLogDatabase))
                    {
                        // 2. Process the batch
                        count = messageProcessingHelper.ProcessCountEvents(
                            batchSize,
                            this.daysToKeepMessageEventsDefault,
                            this.daysToKeepMessageDataDefault,
                            activeLogDatabase); // Using the supplied log

                        GC.Collect();
                        GC.Collect();

                        LogInformation
                            (
                                count > 0 ? "Completed Processing events to be counted - Found events to process" : "Completed Processing events to be counted - No more events to process"
                            );
                    }
                    else
                    {
                        LogError(String.Format("Log database is not available and events cannot be counted {0}", activeLogDatabase.DatabaseOnServerToString()));

                        break; // Exit do .. while
                    }
                } while (count == batchSize);
            }
        }
    }
}
