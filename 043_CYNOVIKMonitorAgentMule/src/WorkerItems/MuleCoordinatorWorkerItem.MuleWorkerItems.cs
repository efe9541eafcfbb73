/*
 * On each scheduled Run, reconciles the MuleWorkerItem set with the pending sets in SourceManager.
 * For a deleted mule, Stop is called on its worker, which then leaves the dictionary and the
 * controller, and the mule leaves _activeMules. A new mule gets an id offset, joins _activeMules
 * and gets a started worker. An updated mule is passed to its existing worker's UpdateMule. Each
 * handled batch is then cleared from SourceManager, and Run logs any exception instead of
 * rethrowing it.
 */
namespace CYNOVIK.MonitorAgent.Mule.WorkerItems
{
    using VALRITO.Libraries.Common.Time;
    using VALRITO.Libraries.Service.Contracts;
    using VALRITO.Libraries.Service.WorkItems.Base;
    using MonitorAgent.Mule.Models;
    using MonitorAgent.Mule.WorkerItems;
    using CYNOVIK.Libraries.Contracts.DataContracts;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class MuleCoordinatorWorkerItem
    {
        #region Fields

        /// <summary>
        /// Keyed by the MuleObject instance from _activeMules and built without a comparer. Lookups
        /// therefore scan with MuleObjectComparer instead of using key equality.
        /// </summary>
        public Dictionary<MuleObject, MuleWorkerItem> _webRequestWorkerItems;
        private ExtendedServiceSettings _settings;
        private SourceManager _sourceManager;
        /// <summary>
        /// Starts at 1 and grows by one for each started mule, and is never reset. Offsets keep
        /// rising after deletions: 10000, 20000, 30000 and so on.
        /// </summary>
        private int applicationCount = 1;

        #endregion Fields

        #region Constructors

        internal MuleCoordinatorWorkerItem(ref SourceManager sourceManager, double interval, string currentUser, ref IServiceSettings settings):
            base(interval, currentUser, ref settings, null)
        {
            WorkItemName = "MuleCoordinatorWorkerItem";
            _sourceManager = sourceManager;
            _settings = settings as ExtendedServiceSettings;
            _webRequestWorkerItems = new Dictionary<MuleObject, MuleWorkerItem>();
        }

        #endregion Constructors

        #region Methods

        protected override void Run()
        {
            try
            {
                UpdateMuleWorkerItems();
            }
            catch (Exception ex)
            {
                LogError("Failure occurred while managing web resource threads", ex);
            }
        }

        private void UpdateMuleWorkerItems()
        {
            // create a comparer
            var webServiceComparer = new MuleObjectComparer();

            // stop and remove deleted services
            var deletedServices = _sourceManager.GetDeletedmules();
            foreach (var mule in deletedServices)
            {
                var deletedServiceWorkerItem = _webRequestWorkerItems.Where(wrw => webServiceComparer.Equals(wrw.Key, mule)).ToList();
                if (deletedServiceWorkerItem != null && deletedServiceWorkerItem.Count > 0)
                {
                    var element = deletedServiceWorkerItem.Single();
                    element.Value.Stop();
                    _webRequestWorkerItems.Remove(element.Key);
                    workItemController.RemoveWorkItem(element.Value);
                    // The deleted mule came out of _activeMules in CheckForChanges, so this
                    // reference-based Remove finds the same instance.
                    _sourceManager._activeMules.Remove(mule);
                }
            }
            _sourceManager.RemoveFromDeletedmules(deletedServices);

            //create and start new services
            var newServices = _sourceManager.GetNewmules();
            foreach (var mule in newServices)
            {
                // Example: with applicationCount at 3, the mule gets offset 30000.
                mule.applicationIdOffset = applicationCount * 10000;
                _sourceManager._activeMules.Add(mule);

                // Single requires exactly one active mule that is equal by Name and Address.
                var newMule = _sourceManager._activeMules.Where(s => webServiceComparer.Equals(s, mule)).Single();
                var settings = _settings as IServiceSettings;
                // The worker gets newMule by ref, and its interval is PollingInterval after
                // TimeHelper.SecondsToMilliseconds.
                var newServiceWorkerItem = new MuleWorkerItem(ref newMule, TimeHelper.SecondsToMilliseconds(newMule.PollingInterval), CurrentUser, ref settings);
                _webRequestWorkerItems.Add(newMule, newServiceWorkerItem);
                workItemController.AddWorkItem(newServiceWorkerItem, false);
                newServiceWorkerItem.Start(true);
                applicationCount++;
            }
            // Only the instances in this snapshot are removed. Mules queued after GetNewmules stay
            // pending for the next Run.
            _sourceManager.RemoveFromNewmules(newServices);
            
            // restart updated mules
            var updatedServices = _sourceManager.GetUpdatedmulesAndReset();
            foreach (var mule in updatedServices)
            {
                try
                {
                    // A mule with no matching worker makes Single throw. The empty catch skips it,
                    // and the loop goes on to the next mule.
                    var muleWorkItem = _webRequestWorkerItems.Where(kvp => webServiceComparer.Equals(kvp.Key, mule)).Single();
                    muleWorkItem.Value.UpdateMule(mule);
                }
                catch
                {
                }
            }
        }

        #endregion Methods
    }
}
