/*
 * Polls BizTalk for its applications and hands them to the shared SourceManager. The constructor
 * keeps the settings, the connection string and the SourceManager, then calls Run once so the
 * first fetch happens during construction. Run times the fetch and the update, logs the elapsed
 * time and turns any failure into a warning.
 */
using System;
using System.Diagnostics;
using CYNOVIK.MonitorAgent.BizTalk.Helpers;
using CYNOVIK.MonitorAgent.BizTalk.Models;
using VALRITO.Libraries.Exceptions;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.WorkItems.Base;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.Libraries.MonitorAgents.Models;
using CYNOVIK.Libraries.Utils;
using log4net;

namespace CYNOVIK.MonitorAgent.BizTalk.WorkerItems
{
    public class BizTalkApplicationWorkItem : WorkItem
    {
        private SourceManager _sourceManager;
        private readonly string _connectionString;
        private ExtendedServiceSettings _settings;

        #region Init & Destroy
        /// <summary>
        /// The cast to ExtendedServiceSettings sits outside Run's try block, so settings of any
        /// other type make construction throw an InvalidCastException.
        /// </summary>
        internal BizTalkApplicationWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {

            _settings = (ExtendedServiceSettings)settings;
            _connectionString = _settings.ConnectionString;
            _sourceManager = sourceManager;
            WorkItemName = "BizTalkApplicationWorkItem";
            Run();
        }
        #endregion
        #region Private methods
        protected override void Run()
        {
            try
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // The fetch through Connector runs before ApplicationsUpdate, so if
                // GetApplications throws, ApplicationsUpdate is not called on this pass.
                _sourceManager.ApplicationsUpdate(_sourceManager.Connector.GetApplications());
                _log.Debug($"Time used to get applications {stopWatch.Elapsed.TotalMilliseconds} ms");

                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                _log.Warn("Faild to get applications", ex);
            }

        }
        #endregion

        #region Private fields
        /// <summary>
        /// The logger
        /// </summary>
        private static ILog _log = LogManager.GetLogger("IM Monitor Agent - BizTalk (ApplicationWorker)");
        #endregion
    }
}
