namespace CYNOVIK.MonitorAgent.DataPower.WorkerItems
{
    using System;
    using DAL.Data;
    using CYNOVIK.Libraries.MonitorAgents;
    using CYNOVIK.MonitorAgent.DataPower.Models;
    using log4net;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using VALRITO.Models.Generic.Base.Time;

    /// <summary>
    /// Work item that removes old notifications from the database once a night.
    /// </summary>
    public class DatabaseCleanupWorkerItem : WorkItem
    {
        /// <summary>Holds a copy of the settings for reference</summary>
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Logger, as defined by Apache log4net
        /// </summary>
        private static ILog _log = LogManager.GetLogger("CYNOVIK Monitor Agent - DataPower (DatabaseCleanupWorker)");

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseCleanupWorkerItem"/> class.
        /// </summary>
        /// <param name="interval">The interval.</param>
        /// <param name="currentUser">Name of the current user.</param>
        /// <param name="settings">The settings.</param>
        internal DatabaseCleanupWorkerItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            this.WorkItemName = "DatabaseCleanupWorker";

            // Always store a reference to the settings, so they can be used
            _settings = (ExtendedServiceSettings)settings;
        }

        /// <summary>
        /// The code that the work item should run.
        /// </summary>
        protected override void Run()
        {
            // Cleanup runs only between 03:00 and 04:00 local time of day.
            Interval timeToRun = new Interval(TimeSpan.FromHours(3), TimeSpan.FromHours(4));
            TimeSpan now = DateTime.Now.TimeOfDay;
            // Outside the window the work item reschedules itself to the next window start instead
            // of doing any work. At 22:00, for example, the wait comes to about five hours,
            // assuming NextStart returns the time left until then.
            if (!timeToRun.IsWithinInterval(now))
            {
                // Update this work item to run at the next start / ending time (run as quickly as possible)
                TimeSpan next = timeToRun.NextStart(now);
                UpdateInterval(next.TotalMilliseconds);
                return;
            }
            try
            {
                // Cleanup the old notifications
                LogNotificationsDataAccess logNotificationsDataAccess = new LogNotificationsDataAccess(_settings.MonitorAgentConnectionString);
                // A database that cannot be reached is skipped silently; the item still
                // reschedules below, so the next pass tries again.
                if (logNotificationsDataAccess.CanConnect)
                {
                    // Rows older than the configured number of days are removed; the default is 90
                    // once the settings are upgraded to 1.3.
                    logNotificationsDataAccess.CleanupAllNotifications(_settings.DaysToKeepNotifications);
                }
            }
            catch
            {
                // Keep going, the cleanup is tried again on the next run
            }

            // Next, update this work timer to run again in two hours
            UpdateInterval(TimeSpan.FromHours(2).TotalMilliseconds);
        }
    }
}
