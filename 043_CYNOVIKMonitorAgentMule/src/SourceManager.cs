/*
 * Tracks which configured Mule instances are active and works out the pending deleted, new and
 * updated sets against the settings list. CheckForChanges, run by Init and Reload, compares
 * _settings.Mules with _activeMules by Name and Address, ignoring case. The coordinator then reads
 * the sets through the Get methods, acts on them, and clears what it handled through the
 * RemoveFrom methods. GetSource merges the applications and resources of every active mule into
 * one reused Source. The coordinator edits the public _activeMules list directly.
 */
namespace CYNOVIK.MonitorAgent.Mule
{
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Service.Loggers;
    using MonitorAgent.Mule.Helpers;
    using MonitorAgent.Mule.Models;
    using CYNOVIK.Libraries.Contracts.DataContracts;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using VALRITO.Libraries.Service.Contracts;

    public class SourceManager : Log4NetLogger
    {
        #region Fields

        /// <summary>
        /// Created once in the constructor and returned by every GetSource call, so all callers
        /// share the same instance.
        /// </summary>
        private Source _source;

        public ExtendedServiceSettings _settings;
        /// <summary>
        /// The coordinator adds and removes entries here directly, and CheckForChanges uses this
        /// list as its baseline.
        /// </summary>
        public List<MuleObject> _activeMules;

        /// <summary>
        /// _deletedMules stays null until the first CheckForChanges. _newMules and _updatedMules
        /// are created lazily when first needed.
        /// </summary>
        public List<MuleObject> _deletedMules;
        public List<MuleObject> _newMules;
        public List<MuleObject> _updatedMules;

        #endregion Fields

        #region Constructors

        public SourceManager(ref IServiceSettings settings) : base(ref settings, "SourceManager")
        {
            // settings must be an ExtendedServiceSettings. Otherwise the as-cast yields null and
            // the first CheckForChanges fails on _settings.Mules.
            _settings = settings as ExtendedServiceSettings;
            _activeMules = new List<MuleObject>();

            _source = new Source();
            // Categories are set only here. GetSource replaces only Applications and Resources.
            _source.Categories = CategoriesHelper.CreateCategories();
        }

        #endregion Constructors

        #region Methods

        public Source GetSource()
        {
            var elapsedTime = new Stopwatch();
            elapsedTime.Start();

            var applications = new List<Application>();
            var resources = new List<Resource>();

            // Results follow _activeMules order. For each mule, the lists are appended in a fixed
            // order: ResourceApplications, EndPoints, Connectors, Servers, Flows.
            foreach (var mule in _activeMules)
            {
                //wait for any update to finish
                while (mule.Updating) { Thread.Sleep(50); }

                if (mule.Applications != null) applications.AddRange(mule.Applications);

                if (mule.ResourceApplications != null) resources.AddRange(mule.ResourceApplications);
                if (mule.EndPoints != null) resources.AddRange(mule.EndPoints);
                if (mule.Connectors != null) resources.AddRange(mule.Connectors);
                if (mule.Servers != null) resources.AddRange(mule.Servers);
                if (mule.Flows != null) resources.AddRange(mule.Flows);
            }

            // Fresh lists are assigned on each call, so a caller holding lists from an earlier
            // call sees no change to them.
            _source.Applications = applications;
            _source.Resources = resources;

            var tillNow = elapsedTime.Elapsed.TotalMilliseconds;

            if (tillNow > 0)
            {
                LogDebug(Strings.Format("Time used to deliver source {0} ms after waiting for data update in {1} ms",
                        elapsedTime.Elapsed.TotalMilliseconds,
                        tillNow));
            }
            else
            {
                LogDebug(Strings.Format("Time used to deliver source {0} ms",
                        elapsedTime.Elapsed.TotalMilliseconds,
                        tillNow));
            }

            return _source;
        }

        public void Init()
        {
            CheckForChanges();
        }

        public void Reload()
        {
            CheckForChanges();
        }

        /// <summary>
        /// _deletedMules is replaced on each call, while the new and updated lists accumulate.
        /// Example: active mules A and B, settings mules b and C, with the same Address for b and
        /// B. The result is _deletedMules [A], b queued as updated, and C queued as new.
        /// </summary>
        private void CheckForChanges()
        {
            // create a comparer
            var muleComparer = new MuleObjectComparer();

            // detect deleted mules
            _deletedMules = _activeMules.Where(s => !_settings.Mules.Contains(s, muleComparer)).ToList();

            // detect new or updated mules
            foreach (var mule in _settings.Mules)
            {
                // Every settings mule that is still active is queued as updated, whether or not
                // its other fields changed.
                if (_activeMules.Contains(mule, muleComparer))
                {
                    // initialization of updated mules list
                    if (_updatedMules == null) _updatedMules = new List<MuleObject>();

                    // Duplicates by Name and Address are skipped, so several Reload calls before
                    // the coordinator reads the list add each mule only once.
                    if (!_updatedMules.Contains(mule, muleComparer))
                    {
                        _updatedMules.Add(mule);
                    }
                }
                else
                {
                    // initialization of new mules list
                    if (_newMules == null) _newMules = new List<MuleObject>();
                    // add it to the new mules list
                    if (!_newMules.Contains(mule, muleComparer))
                    {
                        // A mule still pending from an earlier call is not added again.
                        _newMules.Add(mule);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy.
        /// </summary>
        public List<MuleObject> GetDeletedmules()
        {
            return _deletedMules;
        }

        public List<MuleObject> GetNewmules()
        {
            // initialization of new mules list
            if (_newMules == null) _newMules = new List<MuleObject>();

            // Returns a copy, so RemoveFromNewmules can change _newMules while the caller still
            // holds its snapshot.
            return _newMules.ToList();
        }

        /// <summary>
        /// Hands over the whole list and swaps in an empty one, so each queued update is returned
        /// once.
        /// </summary>
        public List<MuleObject> GetUpdatedmulesAndReset()
        {
            // initialization of updated mules list
            if (_updatedMules == null) _updatedMules = new List<MuleObject>();

            // capture the current list of updated mules
            var updatedmules = _updatedMules;

            // create a new list to store new updated mules
            _updatedMules = new List<MuleObject>();

            // return the current updated mules
            return updatedmules;
        }

        /// <summary>
        /// Removes each server in the argument from the pending new list; servers queued since
        /// GetNewmules was called stay pending.
        /// </summary>
        public void RemoveFromNewmules(List<MuleObject> newServices)
        {
            // MuleObject does not override Equals, so Remove matches by reference and removes only
            // the very instances handed out.
            foreach (var mule in newServices.ToList())
            {
                _newMules.Remove(mule);
            }
        }

        /// <summary>
        /// As with RemoveFromNewmules, each server in the argument is removed from the pending
        /// deleted list.
        /// </summary>
        public void RemoveFromDeletedmules(List<MuleObject> deletedServices)
        {
            // The coordinator passes back the same instance that GetDeletedmules returned, so the
            // loop walks a ToList copy to avoid changing the list it enumerates.
            foreach (var mule in deletedServices.ToList())
            {
                _deletedMules.Remove(mule);
            }
        }

        #endregion Methods
    }
}
