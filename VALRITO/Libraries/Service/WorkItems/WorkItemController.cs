using System.Collections.Generic;
using VALRITO.Libraries.Service.WorkItems.Base;

namespace VALRITO.Libraries.Service.WorkItems
{
    /// <summary>
    /// Holds a service's work items so they can be started and stopped together.
    /// </summary>
    public class WorkItemController
    {
        private readonly object itemsLock = new object();
        private readonly List<KeyValuePair<WorkItem, bool>> workItems = new List<KeyValuePair<WorkItem, bool>>();

        /// <summary>
        /// Adds a work item; StartAll starts it only when startWithAll is set. Adding does not
        /// start it.
        /// </summary>
        public void AddWorkItem(WorkItem workItem, bool startWithAll = true)
        {
            lock (itemsLock)
            {
                workItems.Add(new KeyValuePair<WorkItem, bool>(workItem, startWithAll));
            }
        }

        /// <summary>
        /// Starts every work item added with startWithAll; each first runs after its interval.
        /// Items already started keep running as they are.
        /// </summary>
        public void StartAll()
        {
            lock (itemsLock)
            {
                foreach (var workItem in workItems)
                {
                    if (workItem.Value)
                        workItem.Key.Start(false);
                }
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
                    workItem.Key.Stop();
            }
        }
    }
}
