/*
 * Polls BizTalk for send port groups through the shared SourceManager's Connector and feeds them
 * to ResourcesUpdateSendPortGroup. The constructor stores the settings and the SourceManager and
 * then runs one poll, so data is fetched as soon as the worker is built. Run times the fetch and
 * the update, writes the elapsed milliseconds to the debug log and catches any exception as a
 * warning.
 */
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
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
    /// Worker that fetches Send Port Groups Data
    /// </summary>
    public class BizTalkSendPortGroupWorkItem : WorkItem
    {
        private SourceManager _sourceManager;
        /// <summary>
        /// Kept as the interface type; Run itself reads only the SourceManager.
        /// </summary>
        private IServiceSettings _settings;

        #region Init & Destroy
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceManager"></param>
        /// <param name="interval">Poll Interval</param>
        /// <param name="currentUser">Current user</param>
        internal BizTalkSendPortGroupWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings){
            _settings = settings;
            _sourceManager = sourceManager;
            WorkItemName = "BizTalkSendPortGroupWorkItem";
            // Called last, after _sourceManager is set, because Run dereferences that field.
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

                // If GetSendPortGroups throws, ResourcesUpdateSendPortGroup is not called and the
                // catch below logs the failure.
                _sourceManager.ResourcesUpdateSendPortGroup(_sourceManager.Connector.GetSendPortGroups());
                _log.Debug($"Time used to get send ports groups {stopWatch.Elapsed.TotalMilliseconds} ms");

                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                _log.Warn("Faild to get send ports groups", ex);
            }

        }
        #endregion
        #region Private fields
        /// <summary>
        /// The logger
        /// </summary>
        private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (SendPortGroupWork)");
        #endregion
    }


}
