using System;
using System.Threading;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;

namespace VALRITO.Libraries.Service.WorkItems.Base
{
    /// <summary>
    /// A piece of a service's work that runs again and again: once started, Run is called on a
    /// thread-pool thread, and each next run starts Interval milliseconds after the previous one
    /// ended, so runs never overlap. An exception from Run is logged and the next run still comes.
    /// CompletedRun is signalled after every run.
    /// </summary>
    public abstract class WorkItem : Log4NetLogger
    {
        private readonly object stateLock = new object();
        private readonly Timer timer;
        private bool started;

        protected WorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(ref settings)
        {
            Interval = interval;
            CurrentUser = currentUser;
            WorkItemName = GetType().Name;
            timer = new Timer(state => Execute(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public string WorkItemName { get; set; }

        public string CurrentUser { get; private set; }

        /// <summary>
        /// Milliseconds between the end of one run and the start of the next.
        /// </summary>
        public double Interval { get; private set; }

        public AutoResetEvent CompletedRun { get; } = new AutoResetEvent(false);

        /// <summary>
        /// The work of one run.
        /// </summary>
        protected abstract void Run();

        /// <summary>
        /// Starts the runs: the first at once when runNow is set, else after Interval. Starting a
        /// work item that is already started changes nothing.
        /// </summary>
        public void Start(bool runNow)
        {
            lock (stateLock)
            {
                if (started)
                    return;

                started = true;
                CompletedRun.Reset();
                Schedule(runNow ? 0 : Interval);
            }
        }

        /// <summary>
        /// Stops further runs; a run in progress finishes.
        /// </summary>
        public void Stop()
        {
            lock (stateLock)
            {
                started = false;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void Schedule(double dueTime)
        {
            timer.Change((long)dueTime, Timeout.Infinite);
        }

        private void Execute()
        {
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                LogError(string.Format("{0} failed", WorkItemName), ex);
            }
            finally
            {
                CompletedRun.Set();
                lock (stateLock)
                {
                    if (started)
                        Schedule(Interval);
                }
            }
        }
    }
}
