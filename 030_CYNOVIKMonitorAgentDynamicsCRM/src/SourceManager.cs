/*
 * Tracks the Dynamics CRM instances listed in the settings and builds a monitoring Source from
 * them. CheckForChanges compares the configured instances against the active list with
 * DynamicsCRMObjectComparer and sorts them into deleted, new and updated lists, which callers read
 * and drain through the Get and RemoveFrom methods. GetSource lists the active instances as
 * applications and blocks while each active instance is processed in parallel under the caller's
 * Windows identity. ProcessCrm waits for an instance's IsUpdated flag, then reports an instance
 * resource and, when that is Ok, license, audit and workflow resources.
 */
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Libraries.Service.Loggers;
using CYNOVIK.Libraries.Contracts.DataContracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using CYNOVIK.MonitorAgent.DynamicsCRM.Helpers;




namespace CYNOVIK.MonitorAgent.DynamicsCRM
{
    public class SourceManager : Log4NetLogger
    {
        /// <summary>
        /// The class itself only reads this list: GetSource reports its members, and
        /// CheckForChanges compares the configured instances against it.
        /// </summary>
        public List<DynamicsCRMObject> _activeDynamicsCRMObjects;
        private List<DynamicsCRMObject> _deletedDynamicsCRMObjects;
        private List<DynamicsCRMObject> _newDynamicsCRMObjects;
        private List<DynamicsCRMObject> _updatedDynamicsCRMObjects;
        private Source _source;
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Each newly seen instance takes the current value and then increments it, so the first
        /// two new instances get ids 1 and 2; values are never handed out again.
        /// </summary>
        private int _lastCreatedApplicationId = 1;
       

        public SourceManager(ref IServiceSettings settings) : base(ref settings, "SourceManager")
        {
            // The cast throws InvalidCastException if the settings are not
            // ExtendedServiceSettings.
            _settings = (ExtendedServiceSettings) settings;
            // This one Source is kept for the manager's lifetime; each GetSource call overwrites
            // its Resources and Applications and returns the same instance.
            _source = new Source
            {
                Extensions = CYNOVIK.Libraries.Contracts.DataContracts.SourceExtensions.License, //Default until there are more types
                Categories = CategoriesHelper.CreateCategories()
            };
            _activeDynamicsCRMObjects = new List<DynamicsCRMObject>();
            _deletedDynamicsCRMObjects = new List<DynamicsCRMObject>();
            _newDynamicsCRMObjects = new List<DynamicsCRMObject>();
            _updatedDynamicsCRMObjects = new List<DynamicsCRMObject>();


        }

        public Source GetSource()
        {
            var timer = new Stopwatch();
            timer.Start();
            List<Application> applications = new List<Application>();
            // Applications follow the order of the active list.
            foreach (var dynamicsCRMObject in _activeDynamicsCRMObjects)
            {
                applications.Add(dynamicsCRMObject.Application);
            }

            var resourcesTask = CollectResourcesAsync();
            // Blocks until every instance finishes, so a call can last as long as the slowest
            // instance's wait, up to about 110 seconds.
            var resources = resourcesTask.GetAwaiter().GetResult();

            _source.Resources = resources;

            _source.Applications = applications;

            var remainingTimeBeforeTimeout = timer.Elapsed.TotalMilliseconds;
            if (remainingTimeBeforeTimeout > 0)
            {
                LogDebug($"Time used to deliver source {timer.Elapsed.TotalMilliseconds} ms after waiting for data update in {remainingTimeBeforeTimeout} ms");
            }
            else
            {
                LogDebug($"Time used to deliver source {timer.Elapsed.TotalMilliseconds} ms");
            }

            return _source;
        }

        private async Task<List<Resource>> CollectResourcesAsync()
        {
            var resources = new List<Resource>();

            var dynamicLocationTask = GetCollectFromDynamicCrms();

            await dynamicLocationTask;
            resources.AddRange(dynamicLocationTask.Result);
         

            return resources;
        }

   

        private async Task<List<Resource>> GetCollectFromDynamicCrms()
        {
            if (_activeDynamicsCRMObjects != null && _activeDynamicsCRMObjects.Count > 0)
            {
                // Select is lazy; Task.WhenAll enumerates it, starting one task per active
                // instance.
                var resourcesTask = _activeDynamicsCRMObjects.Select(crm => GetCollectFromDynamicCrm(crm));

                var result = await Task.WhenAll(resourcesTask);
                // Flattens the per-instance lists into one, keeping the order of the active list.
                return result.ToList().SelectMany(r => r).ToList();
            }


            // Returns an empty list when the active list is null or empty.
            return new List<Resource>(); ;
        }

        private async Task<List<Resource>> GetCollectFromDynamicCrm(DynamicsCRMObject crm)
        {
            //https://github.com/aspnet/AspNetWebStack/issues/294#issuecomment-225173809
            //Task.Run looses Impersonation
            WindowsIdentity impersonatedUser = WindowsIdentity.GetCurrent();
            // The identity is captured on the calling thread because a thread-pool thread does not
            // carry its impersonation; the task impersonates it again and reverts when the using
            // block disposes the context.
            var task = Task<List<Resource>>.Factory.StartNew(() =>
            {
                using (impersonatedUser.Impersonate())
                {

                    return ProcessCrm(crm);
                }
            });
            return await task;
        }

    

        /// <summary>
        /// Polls every 50 ms until IsUpdated is set; the elapsed check follows each sleep, and the
        /// exception thrown after 110 seconds is caught by ProcessCrm.
        /// </summary>
        internal static void WaitForFullUpdate(DynamicsCRMObject crm)
        {
            var timer = new Stopwatch();
            timer.Start();
            while (!crm.IsUpdated)
            {
                // This should be a hard job
                Thread.Sleep(50);
                //but let it terminate after 
                if (timer.Elapsed.TotalSeconds > 110)
                {
                    throw new Exception("Timeout while waiting for update for the thread for the Dynamics CRM instance");
                }
            }
        }

        private List<Resource> ProcessCrm(DynamicsCRMObject crm)
        {
            var resources = new List<Resource>();


            //get the resource status

            ResourceStatusCode statusCode = ResourceStatusCode.Ok;
            // An empty message with Ok status means the instance was read without problems.
            string statusMessage = "";
            try
            {


                WaitForFullUpdate(crm);

                // A recorded error wins over a missing version; either one, or a timeout, marks
                // the instance as Error.
                if (crm.Error != null)
                {
                    statusCode = ResourceStatusCode.Error;
                    statusMessage = $"Could not get information for the Dynamics CRM instance, Error: {crm.Error}";
                }
                else if (string.IsNullOrWhiteSpace(crm.Version))
                {
                    statusCode = ResourceStatusCode.Error;
                    statusMessage = "Could not get information for the Dynamics CRM instance";
                }
            }
            catch
            {
                statusCode = ResourceStatusCode.Error;
                statusMessage = "Could not get information for the Dynamics CRM instance";
            }

            // Added on every path, so each instance yields at least one resource; with no version
            // the description is just "Version: ".
            resources.Add(new Resource
            {
                ApplicationId = crm.ApplicationId,
                CategoryId = DynamicsCRMCategories.DynamicsCRMInstance,
                Name = crm.Name,
                Description = $"Version: {crm.Version}",
                StatusCode = statusCode,
                LogText = statusMessage
            });

            // Detail resources are added only for a healthy instance, one each for license and
            // audit plus any number from workflows; an instance in error yields exactly one
            // resource.
            if (statusCode == ResourceStatusCode.Ok)
            {

                resources.Add(LicenseInformationHelper.ConvertToResource(ref _settings, crm));
                resources.Add(AuditHelper.ConvertToResource(ref _settings, crm));
                resources.AddRange(WorkflowHelper.ConvertToResource(ref _settings, crm));
            }


            return resources;
        }


        public void Init()
        {
            //Check fo updated sources
            CheckForChanges();
        }

        /// <summary>
        /// Does the same as Init.
        /// </summary>
        public void Reload()
        {

            CheckForChanges();
        }
       

        private void CheckForChanges()
        {

            // The comparer decides when a configured instance and an active one count as the same
            // instance.
            var webServiceComparer = new DynamicsCRMObjectComparer();

            //Handle deleted services -find all services that are not on thew source list
            _deletedDynamicsCRMObjects = _activeDynamicsCRMObjects.Where(s => !_settings.DynamicCRMOnlines.Contains(s, webServiceComparer)).ToList();

            //Handle new Sources
            //Go thru all sources
            foreach (var crm in _settings.DynamicCRMOnlines)
            {
                //Does the source already exist in active soruces
                if (_activeDynamicsCRMObjects.Contains(crm, webServiceComparer))
                {
                    //Ensure that the object is in the updatedServices
                    if (_updatedDynamicsCRMObjects == null)
                    {
                        _updatedDynamicsCRMObjects = new List<DynamicsCRMObject>();
                    }
                    // The comparer check keeps duplicates out; the list keeps growing until
                    // GetUpdatedServicesAndReset swaps it out.
                    if (!_updatedDynamicsCRMObjects.Contains(crm, webServiceComparer))
                    {
                        _updatedDynamicsCRMObjects.Add(crm);
                    }
                }
                //The soruce is nbew
                else
                {
                    //Ensure that the object is in the list of new services
                    if (_newDynamicsCRMObjects == null)
                    {
                        _newDynamicsCRMObjects = new List<DynamicsCRMObject>();
                    }
                    // An instance still waiting in the new list is skipped, so it keeps its first
                    // id and no new number is used.
                    if (!_newDynamicsCRMObjects.Contains(crm, webServiceComparer))
                    {
                        crm.ApplicationId = _lastCreatedApplicationId++;
                        _newDynamicsCRMObjects.Add(crm);
                    }
                }
            }
        }


        public List<DynamicsCRMObject> GetDeletedServices()
        {
            // Returns the internal list itself, so changes the caller makes to it change the
            // manager's state.
            var deletedServices = _deletedDynamicsCRMObjects;
            return deletedServices;
        }


        public List<DynamicsCRMObject> GetNewServices()
        {
            var newServices = _newDynamicsCRMObjects;
            return newServices;
        }

        public List<DynamicsCRMObject> GetUpdatedServicesAndReset()
        {
            // The caller receives everything gathered since the last reset, and later checks fill
            // a fresh list.
            var updatedServices = _updatedDynamicsCRMObjects;
            _updatedDynamicsCRMObjects = new List<DynamicsCRMObject>();
            return updatedServices;
        }

        public void RemoveFromNewServices(List<DynamicsCRMObject> newServices)
        {
            // Iterating a snapshot lets the caller pass the very list from GetNewServices without
            // changing a list while enumerating it; Remove matches by default equality, not by the
            // comparer.
            foreach (var newService in newServices.ToList())
            {
                _newDynamicsCRMObjects.Remove(newService);
            }
        }

        public void RemoveFromDeletedServices(List<DynamicsCRMObject> deletedServices)
        {
            // Same snapshot reasoning as RemoveFromNewServices; items not found are ignored by
            // Remove.
            foreach (var deletedService in deletedServices.ToList())
            {
                _deletedDynamicsCRMObjects.Remove(deletedService);
            }
        }
    }
}
