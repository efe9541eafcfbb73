/*
 * Polls BizTalk for send ports through the shared SourceManager's Connector and passes them to
 * ResourcesUpdateSendPorts. The constructor records the connection string from the settings, keeps
 * the SourceManager and runs one poll straight away. Run wraps the fetch and the update in a
 * Stopwatch and logs the elapsed milliseconds at debug level. Any exception is logged as a warning
 * and not rethrown.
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
    /// Worker that fetches Send Port Data
    /// </summary>
    public class BizTalkSendPortWorkItem : WorkItem
    {
        private SourceManager _sourceManager;
        private string _connectionString;
        #region Init & Destroy
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceManager"></param>
        /// <param name="interval">Poll Interval</param>
        /// <param name="currentUser">Current user</param>
        internal BizTalkSendPortWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings){
            _connectionString = settings.ConnectionString;
            _sourceManager = sourceManager;
            WorkItemName = "BizTalkSendPortWorkItem";
            // Run goes last because it uses _sourceManager. If it were called earlier, it would
            // dereference a null field, and the try in Run would turn that into a warning.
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
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();

                _sourceManager.ResourcesUpdateSendPorts(_sourceManager.Connector.GetSendPorts());
                // The elapsed time is read while the Stopwatch is still running, so it covers the
                // fetch and the update together.
                _log.Debug($"Time used to get send ports {stopWatch.Elapsed.TotalMilliseconds} ms");

                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                _log.Warn("Faild to get send ports", ex);
            }

        }
        #endregion
        #region Private fields
        /// <summary>
        /// The logger
        /// </summary>
        private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (SendPortWorker)");
        #endregion
    }

}
