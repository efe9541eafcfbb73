using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace VALRITO.Libraries.Service.WorkItems
{
    /// <summary>
    /// Holds a service's work items so they can be started, stopped and paused together. Each
    /// work item added knows its controller, so a run can pause the others while it needs the
    /// database to itself.
    /// </summary>
    public class WorkItemController
    {
        private readonly object itemsLock = new object();
        private readonly List<WorkItem> workItems = new List<WorkItem>();

        /// <summary>
        /// Counts the work items not paused by PauseAllExcept: as many as the controller holds,
        /// down to one (the one running alone) once the others have paused.
        /// </summary>
        public CountdownEvent PauseEvent { get; } = new CountdownEvent(0);

        /// <summary>
        /// Adds a work item; adding does not start it, StartAll does. The callers' startWithAll
        /// changes nothing: they add with false the items they expect StartAll to start.
        /// </summary>
        public void AddWorkItem(WorkItem workItem, bool startWithAll = true)
        {
            lock (itemsLock)
            {
                workItem.workItemController = this;
                workItems.Add(workItem);
                PauseEvent.Reset(workItems.Count);
            }
        }

        /// <summary>
        /// Removes a work item (it is not stopped here).
        /// </summary>
        public void RemoveWorkItem(WorkItem workItem)
        {
            lock (itemsLock)
            {
                workItems.RemoveAll(item => item == workItem);
                PauseEvent.Reset(workItems.Count);
            }
        }

        /// <summary>
        /// Removes every work item (they are not stopped here).
        /// </summary>
        public void RemoveAll()
        {
            lock (itemsLock)
            {
                workItems.Clear();
                PauseEvent.Reset(0);
            }
        }

        public List<WorkItem> GetWorkItems()
        {
            lock (itemsLock)
            {
                return workItems.ToList();
            }
        }

        public int CountWorkItems()
        {
            lock (itemsLock)
            {
                return workItems.Count;
            }
        }

        /// <summary>
        /// Starts every work item not started yet (or stopped); each first runs after its interval.
        /// Items already started, also by hand, keep running as they are.
        /// </summary>
        public void StartAll()
        {
            lock (itemsLock)
            {
                foreach (var workItem in workItems)
                    workItem.Start(false);
            }
        }

        /// <summary>
        /// Stops every work item, also those started by hand.
        /// </summary>
        public void StopAll()
        {
            lock (itemsLock)
            {
                foreach (var workItem in workItems)
                    workItem.Stop();
            }
        }

        /// <summary>
        /// Pauses every work item but the one given and waits until they have paused, each for
        /// at most the timeout (by default without limit); a run in progress ends first.
        /// </summary>
        public void PauseAllExcept(WorkItem except, TimeSpan? timeout = null)
        {
            var others = GetWorkItems().Where(workItem => workItem != except).ToList();
            foreach (var workItem in others)
                workItem.Pause();

            foreach (var workItem in others)
            {
                if (workItem.HasPaused.WaitOne(timeout ?? Timeout.InfiniteTimeSpan) && PauseEvent.CurrentCount > 1)
                    PauseEvent.Signal();
            }
        }

        /// <summary>
        /// Resumes every work item but the one given.
        /// </summary>
        public void ResumeAllExcept(WorkItem except)
        {
            foreach (var workItem in GetWorkItems().Where(workItem => workItem != except))
                workItem.Resume();

            lock (itemsLock)
            {
                PauseEvent.Reset(workItems.Count);
            }
        }
    }
}
