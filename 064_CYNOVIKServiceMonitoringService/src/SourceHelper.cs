/*
 * Works out how one monitor agent's stored data differs from what the agent reports.
 * MapJsonResponseToMonitorAgentModel turns the agent's JSON answer into a MonitorAgent, which is
 * the reported side of every comparison. The UpdateExternalSource methods copy stored category and
 * application ids onto that model by name. The Get methods then split the items into deletes,
 * inserts and updates, and GetResroucesToNotify compares resources from before and after the sync
 * by id. The update comparisons change the stored objects in place, so the stored model and the
 * returned lists share the same objects.
 */
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using VALRITO.Libraries.Service.Contracts;
using Contract = CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.Service.MonitoringService
{
    /// <summary>
    /// The comparisons of one monitor agent's sync: the agent's answer (its Source) becomes a
    /// MonitorAgent model, and that is compared with what is stored. Categories and applications
    /// are matched by name, resources by name, category and application.
    /// </summary>
    public class SourceHelper
    {
        /// <summary>
        /// These are the levels accepted by Log, each one mapped to the log4net call of the
        /// matching severity.
        /// </summary>
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            FATAL
        }

        private readonly ILog _log;
        /// <summary>
        /// The constructor casts the settings to the extended type, so a settings object of another
        /// type makes construction throw InvalidCastException.
        /// </summary>
        private readonly ExtendedServiceSettings _settings;

        public SourceHelper(string currentUser, ref IServiceSettings settings, int sourceId)
        {
            _settings = (ExtendedServiceSettings)settings;
            // For agent 5 the logger is named "Sync MonitorAgentId (5):", so each agent's sync
            // messages appear under their own logger.
            _log = LogManager.GetLogger(string.Format("Sync MonitorAgentId ({0}):", sourceId));
        }

        public void Log(string message, LogLevel level)
        {
            switch (level)
            {
                case LogLevel.DEBUG: _log.Debug(message); break;
                case LogLevel.INFO: _log.Info(message); break;
                case LogLevel.WARNING: _log.Warn(message); break;
                case LogLevel.ERROR: _log.Error(message); break;
                // FATAL lands here, and so does any integer cast to LogLevel that is outside the
                // named values.
                default: _log.Fatal(message); break;
            }
        }

        /// <summary>
        /// The agent's Source JSON as a model of the given agent: its categories, applications and
        /// resources, the resources pointing at their category and application by name.
        /// </summary>
        public MonitorAgent MapJsonResponseToMonitorAgentModel(MonitorAgent monitorAgent, string json, ref LogAuditHelper logAuditHelper)
        {
            // A body that is not valid JSON makes this throw before any field is set, so the given
            // agent is left unchanged.
            var source = JsonConvert.DeserializeObject<Contract.Source>(json);
            // The agent passed in is filled in and returned as the same object, not a copy.
            monitorAgent.Environment = source.Environment;
            monitorAgent.Server = source.Server;
            monitorAgent.Version = source.Version;
            monitorAgent.AgentType = source.AgentType;
            // The mapped categories and applications carry no ids.
            // UpdateExternalSourceWithCategories and UpdateExternalSourceWithApplications can copy
            // the ids from stored items of the same name.
            monitorAgent.Categories = (source.Categories ?? new List<Contract.Category>()).Select(c => new Category { Name = c.Name, Description = c.Description, MonitorAgent = monitorAgent }).ToList();
            monitorAgent.Applications = (source.Applications ?? new List<Contract.Application>()).Select(a => new Application { Name = a.Name, Description = a.Description, MonitorAgent = monitorAgent }).ToList();
            // Each resource finds its category in two steps: the Source category with the
            // resource's CategoryId gives a name, then the first mapped category with that name is
            // used. For example, if CategoryId 7 is named "Db" in the Source, the resource points
            // at the mapped "Db". An unknown id gives a null name, which matches only a category
            // whose name is null. A null ErrorCode becomes 0.
            monitorAgent.Resources = (source.Resources ?? new List<Contract.Resource>()).Select(r => new Resource
            {
                Name = r.Name,
                Description = r.Description,
                StatusCode = (MonitorStatusCode)r.StatusCode,
                LogText = r.LogText,
                ErrorCode = r.ErrorCode ?? 0,
                MonitorAgent = monitorAgent,
                Category = monitorAgent.Categories.FirstOrDefault(c => c.Name == source.Categories.FirstOrDefault(sc => sc.CategoryId == r.CategoryId)?.Name),
                Application = monitorAgent.Applications.FirstOrDefault(a => a.Name == source.Applications.FirstOrDefault(sa => sa.ApplicationId == r.ApplicationId)?.Name)
            }).ToList();
            return monitorAgent;
        }

        /// <summary>The external categories get the ids of the stored ones of the same name.</summary>
        public MonitorAgent UpdateExternalSourceWithCategories(MonitorAgent source, MonitorAgent externalMonitorAgent)
        {
            foreach (var category in externalMonitorAgent.Categories)
            {
                // A reported category with no stored category of the same name gets a null id. If
                // several stored categories share the name, the first one's id is used.
                category.CategoryId = Items(source.Categories).FirstOrDefault(c => c.Name == category.Name)?.CategoryId;
            }
            return externalMonitorAgent;
        }

        /// <summary>The external applications get the ids of the stored ones of the same name.</summary>
        public MonitorAgent UpdateExternalSourceWithApplications(MonitorAgent source, MonitorAgent externalMonitorAgent)
        {
            foreach (var application in externalMonitorAgent.Applications)
            {
                // Applications follow the same rules: no stored match gives a null id, and
                // duplicate names give the first id.
                application.ApplicationId = Items(source.Applications).FirstOrDefault(a => a.Name == application.Name)?.ApplicationId;
            }
            return externalMonitorAgent;
        }

        public List<Category> GetCategoriesToDelete(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            return ToDelete(monitorAgent.Categories, externalMonitorAgent.Categories);
        }

        public List<Category> GetCategoriesToInsert(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            var inserts = ToInsert(monitorAgent.Categories, externalMonitorAgent.Categories);
            // New categories are pointed at the stored agent, not at the model built from JSON.
            inserts.ForEach(c => c.MonitorAgent = monitorAgent);
            return inserts;
        }

        public List<Category> GetCategoriesToUpdate(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            return ToUpdate(monitorAgent.Categories, externalMonitorAgent.Categories);
        }

        public List<Application> GetApplicationsToDelete(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            return ToDelete(monitorAgent.Applications, externalMonitorAgent.Applications);
        }

        public List<Application> GetApplicationsToInsert(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            var inserts = ToInsert(monitorAgent.Applications, externalMonitorAgent.Applications);
            inserts.ForEach(a => a.MonitorAgent = monitorAgent);
            return inserts;
        }

        public List<Application> GetApplicationsToUpdate(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            return ToUpdate(monitorAgent.Applications, externalMonitorAgent.Applications);
        }

        /// <summary>Stored items the agent no longer reports (by name).</summary>
        private static List<T> ToDelete<T>(IEnumerable<T> stored, IEnumerable<T> external) where T : MonitorItem
        {
            // Matching is by name only, so a renamed item shows up as one delete plus one insert.
            // Every stored item with a missing name is returned, duplicates included.
            return Items(stored).Where(s => !Items(external).Any(e => e.Name == s.Name)).ToList();
        }

        /// <summary>Reported items not stored yet (by name).</summary>
        private static List<T> ToInsert<T>(IEnumerable<T> stored, IEnumerable<T> external) where T : MonitorItem
        {
            // Two reported items that share a new name are both returned.
            return Items(external).Where(e => !Items(stored).Any(s => s.Name == e.Name)).ToList();
        }

        /// <summary>Stored items whose reported description changed, with the new description.</summary>
        private static List<T> ToUpdate<T>(IEnumerable<T> stored, IEnumerable<T> external) where T : MonitorItem
        {
            var updates = new List<T>();
            foreach (var item in Items(stored))
            {
                var reported = Items(external).FirstOrDefault(e => e.Name == item.Name);
                if (reported != null && item.Description != reported.Description)
                {
                    // The stored item gets the reported description before it is returned, so the
                    // stored model holds the new value even if the caller never saves this list.
                    item.Description = reported.Description;
                    updates.Add(item);
                }
            }
            return updates;
        }

        public List<Resource> GetResourcesToDelete(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            // A resource counts as the same only when its name, category name and application name
            // all match. So a resource that moves to another category is one delete plus one
            // insert.
            return Items(monitorAgent.Resources).Where(r => !Items(externalMonitorAgent.Resources).Any(e => SameResource(r, e))).ToList();
        }

        public List<Resource> GetResourcesToInsert(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            var inserts = Items(externalMonitorAgent.Resources).Where(e => !Items(monitorAgent.Resources).Any(r => SameResource(r, e))).ToList();
            // Like categories, the new resources are pointed at the stored agent rather than the
            // JSON model.
            inserts.ForEach(r => r.MonitorAgent = monitorAgent);
            return inserts;
        }

        /// <summary>Stored resources whose status, log text, error code or description changed.</summary>
        public List<Resource> GetResourcesToUpdate(MonitorAgent monitorAgent, MonitorAgent externalMonitorAgent)
        {
            var updates = new List<Resource>();
            foreach (var stored in Items(monitorAgent.Resources))
            {
                var external = Items(externalMonitorAgent.Resources).FirstOrDefault(e => SameResource(stored, e));
                // A difference in any of these four fields makes the resource an update, and then
                // all four are copied onto the stored resource in place. Name, category and
                // application are not compared because SameResource already required them to
                // match.
                if (external != null && (stored.StatusCode != external.StatusCode || stored.LogText != external.LogText || stored.ErrorCode != external.ErrorCode || stored.Description != external.Description))
                {
                    stored.StatusCode = external.StatusCode;
                    stored.LogText = external.LogText;
                    stored.ErrorCode = external.ErrorCode;
                    stored.Description = external.Description;
                    updates.Add(stored);
                }
            }
            return updates;
        }

        /// <summary>Resources that are new since the sync began, or whose status changed.</summary>
        public List<Resource> GetResroucesToNotify(List<Resource> resourcesAfterSync, List<Resource> resourcesBeforeSync)
        {
            // This comparison matches by ResourceId, unlike the name-based ones above. For
            // example, id 3 that was WARNING before and ERROR after is returned, id 3 OK both
            // times is not, and an id missing from the before list is returned as new.
            return Items(resourcesAfterSync).Where(after =>
            {
                var before = Items(resourcesBeforeSync).FirstOrDefault(b => b.ResourceId == after.ResourceId);
                return before == null || before.StatusCode != after.StatusCode;
            }).ToList();
        }

        private static bool SameResource(Resource stored, Resource external)
        {
            // A resource with no category on both sides matches, because both names are null.
            return stored.Name == external.Name
                && stored.Category?.Name == external.Category?.Name
                && stored.Application?.Name == external.Application?.Name;
        }

        private static IEnumerable<T> Items<T>(IEnumerable<T> items)
        {
            // The Get methods pass their lists through here, so a null list counts as empty and
            // never throws there.
            return items ?? Enumerable.Empty<T>();
        }
    }
}
