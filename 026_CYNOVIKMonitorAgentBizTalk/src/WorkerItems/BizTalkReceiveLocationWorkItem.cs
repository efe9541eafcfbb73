/*
 * Polls BizTalk for receive locations through the SourceManager's Connector and gives them to
 * ResourcesUpdateReceiveLocation. The constructor reads the connection string from the settings,
 * keeps the shared SourceManager and runs a first poll right away. Each run measures the fetch and
 * the update with a Stopwatch and logs the elapsed milliseconds at debug level. Any exception is
 * logged as a warning and not rethrown.
 */
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using VALRITO.Libraries.Exceptions;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.Libraries.MonitorAgents.Models;
using CYNOVIK.Libraries.Utils;
using log4net;
using System;
using System.Diagnostics;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
    /// <summary>
    /// Worker that fetches Receive Location data
    /// </summary>
    public class BizTalkReceiveLocationWorkItem : WorkItem
    {
        private SourceManager _sourceManager;
        private readonly string _connectionString;
        #region Init & Destroy
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceManager"></param>
        /// <param name="interval">Poll Interval</param>
        /// <param name="currentUser">Current user</param>
        internal BizTalkReceiveLocationWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings) {
            // ConnectionString is read straight from IServiceSettings, so no cast is needed here,
            // unlike in the application worker.
            _connectionString = settings.ConnectionString;
            _sourceManager = sourceManager;
            WorkItemName = "BizTalkReceiveLocationWorkItem";
            Run();
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Runs the worker
        /// </summary>
        protected override void Run()
        {
            try
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // GetReceiveLocations completes before the update is called, so a failed fetch
                // skips the update for this run.
                _sourceManager.ResourcesUpdateReceiveLocation(_sourceManager.Connector.GetReceiveLocations());
                _log.Debug($"Time used to get receive locations {stopWatch.Elapsed.TotalMilliseconds} ms");

                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                // The exception is logged with its details and not rethrown, so the first Run
                // called from the constructor cannot make construction fail.
                _log.Warn("Faild to get receive locations", ex);
            }

        }
        #endregion
        #region Private fields
        /// <summary>
        /// The logger
        /// </summary>
        private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (ReceiveLocationWork)");
        #endregion
    }
}
