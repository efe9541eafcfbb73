/*
 * Polls BizTalk for instance data for the applications the shared SourceManager holds, and passes
 * the result back to it. The constructor keeps the settings and the SourceManager and runs one
 * poll immediately. Each Run builds an InstanceHelper from the settings, times the fetch and the
 * update, and logs through LogDebug and LogWarning instead of a log4net logger of its own.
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
    /// Worker that fetches Instance data
    /// </summary>
    public class BizTalkInstancesWorkItem : WorkItem
    {

        private SourceManager _sourceManager;
        private IServiceSettings _settings;

        #region Init & Destroy
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceManager"></param>
        /// <param name="interval">Poll Interval</param>
        /// <param name="currentUser">Current user</param>
        internal BizTalkInstancesWorkItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings) {
            _settings = settings;
            _sourceManager = sourceManager;
            WorkItemName = "BizTalkInstancesWorkItem";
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

                // A new InstanceHelper is created on every run, so it uses the settings as they
                // are at that moment.
                var helper = new InstanceHelper(ref _settings);
                // Instances are fetched for SourceManager._applications, passed by ref, so the
                // result depends on what that list holds when this run starts. Any exception from
                // the helper or from the update is caught below.
                _sourceManager.ResourcesUpdateInstances(helper.GetInstances(ref _sourceManager._applications));

                LogDebug($"Time used to get instances {stopWatch.Elapsed.TotalMilliseconds} ms");

                stopWatch.Stop();
            }
            catch (Exception ex)
            {
                LogWarning("Faild to get instances", ex);
            }

        }
        #endregion
    }
}
