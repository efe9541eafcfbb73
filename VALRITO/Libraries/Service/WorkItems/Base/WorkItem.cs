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
    /// CompletedRun is signalled after every run. A work item can be paused and resumed, run at
    /// once, and given a new interval; State tells where it is.
    /// </summary>
    public abstract class WorkItem : Log4NetLogger
    {
        private readonly object stateLock = new object();
        private readonly Timer timer;
        private bool runAgainNow;

        protected WorkItem(double interval, string currentUser, ref IServiceSettings settings)
            : base(ref settings)
        {
            Interval = interval;
            CurrentUser = currentUser;
            WorkItemName = GetType().Name;
            State = WorkItemState.NotRunning;
            timer = new Timer(state => Execute(), null, Timeout.Infinite, Timeout.Infinite);
        }

        protected WorkItem(double interval, string currentUser, ref IServiceSettings settings, string workItemName)
            : this(interval, currentUser, ref settings)
        {
            WorkItemName = workItemName;
        }

        public string WorkItemName { get; set; }

        public string CurrentUser { get; private set; }

        /// <summary>
        /// Milliseconds between the end of one run and the start of the next.
        /// </summary>
        public double Interval { get; private set; }

        public AutoResetEvent CompletedRun { get; } = new AutoResetEvent(false);

        /// <summary>
        /// Set once the work item is paused (at once when it was between runs, else when its run
        /// ends); reset when it is asked to pause again or resumes.
        /// </summary>
        public ManualResetEvent HasPaused { get; } = new ManualResetEvent(false);

        public WorkItemState State { get; private set; }

        /// <summary>
        /// True while a pause is asked and the run has not ended yet.
        /// </summary>
        public bool IsPausing
        {
            get { return State == WorkItemState.PauseRequested; }
        }

        /// <summary>
        /// The controller the work item was added to, so a run can pause the others.
        /// </summary>
        protected internal WorkItemController workItemController { get; internal set; }

        /// <summary>
        /// The work of one run.
        /// </summary>
        protected abstract void Run();

        /// <summary>
        /// Starts the runs: the first at once when runNow is set, else after Interval. Starting a
        /// work item that is already started changes nothing.
        /// </summary>
        public void Start(bool runNow = false)
        {
            lock (stateLock)
            {
                if (State != WorkItemState.NotRunning && State != WorkItemState.Stopped)
                    return;

                State = WorkItemState.Waiting;
                CompletedRun.Reset();
                Schedule(runNow ? 0 : Interval);
            }
        }

        /// <summary>
        /// Stops further runs; a run in progress finishes (State is StopRequested until then).
        /// </summary>
        public void Stop()
        {
            lock (stateLock)
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                State = State == WorkItemState.Running || State == WorkItemState.PauseRequested
                    ? WorkItemState.StopRequested
                    : WorkItemState.Stopped;
            }
        }

        /// <summary>
        /// Asks the work item to pause: between runs it pauses at once, in a run when the run
        /// ends. HasPaused is set once it is paused, and at once when it is not started.
        /// </summary>
        public void Pause()
        {
            lock (stateLock)
            {
                if (State == WorkItemState.Running)
                {
                    HasPaused.Reset();
                    State = WorkItemState.PauseRequested;
                }
                else if (State == WorkItemState.Waiting)
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    State = WorkItemState.Paused;
                    HasPaused.Set();
                }
                else if (State != WorkItemState.PauseRequested && State != WorkItemState.Paused)
                {
                    // Not started or stopped: it does not run, which is as good as paused.
                    HasPaused.Set();
                }
            }
        }

        /// <summary>
        /// Ends a pause: the next run comes after Interval. A pause asked during a run that has not
        /// ended yet is called off.
        /// </summary>
        public void Resume()
        {
            lock (stateLock)
            {
                HasPaused.Reset();
                if (State == WorkItemState.PauseRequested)
                {
                    State = WorkItemState.Running;
                }
                else if (State == WorkItemState.Paused)
                {
                    State = WorkItemState.Waiting;
                    Schedule(Interval);
                }
            }
        }

        /// <summary>
        /// Runs the work item at once instead of waiting for its interval; when it is in a run,
        /// the next run follows that run at once. A paused or stopped work item does not run.
        /// </summary>
        public void RunNow()
        {
            lock (stateLock)
            {
                if (State == WorkItemState.Waiting)
                    Schedule(0);
                else if (State == WorkItemState.Running)
                    runAgainNow = true;
            }
        }

        /// <summary>
        /// Sets a new interval. Between runs the next run is moved to the new interval from now;
        /// in a run, the next run comes the new interval after it.
        /// </summary>
        public void UpdateInterval(double interval)
        {
            lock (stateLock)
            {
                Interval = interval;
                if (State == WorkItemState.Waiting)
                    Schedule(Interval);
            }
        }

        private void Schedule(double dueTime)
        {
            timer.Change((long)dueTime, Timeout.Infinite);
        }

        private void Execute()
        {
            lock (stateLock)
            {
                if (State != WorkItemState.Waiting)
                    return;

                State = WorkItemState.Running;
                runAgainNow = false;
            }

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
                    if (State == WorkItemState.PauseRequested)
                    {
                        State = WorkItemState.Paused;
                        HasPaused.Set();
                    }
                    else if (State == WorkItemState.StopRequested)
                    {
                        State = WorkItemState.Stopped;
                    }
                    else if (State == WorkItemState.Running)
                    {
                        State = WorkItemState.Waiting;
                        Schedule(runAgainNow ? 0 : Interval);
                    }
                }
            }
        }
    }
}
