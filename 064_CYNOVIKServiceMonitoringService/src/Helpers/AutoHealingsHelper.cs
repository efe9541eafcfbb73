/*
 * Runs one auto-healing pass over the resources returned by GetAllWhereAutoHealingHasOccurred. For
 * each resource it picks one matching rule, checks that the rule is active, that its cooldown has
 * passed and that it has attempts left. It then looks up the rule's action on the resource's
 * monitoring agent API and calls it with the HTTP verb that action declares. Every outcome is
 * stored through AutoHealingManager.Attempt and written to the log and the audit trail. After the
 * loop, each agent that answered an action is asked to pull again, provided its worker item is
 * neither pausing nor paused.
 */
using VALRITO.Libraries.Api;
using CYNOVIK.Libraries.Model.Api.v2;
using VALRITO.Models.Generic.Mustache.Actions;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Models;
using CYNOVIK.Service.MonitoringService.WorkItems;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Incoming = CYNOVIK.Libraries.Model.Config;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace CYNOVIK.Service.MonitoringService.Helpers
{
    public class AutoHealingsHelper
    {
        private static readonly ILog log = LogManager.GetLogger("AutoHealingHelper");
        /// <summary>
        /// Holds the same dictionary object the caller passed, so entries the caller adds or
        /// removes later are visible here. It is keyed by MonitorAgentId and is only read after the
        /// resource loop.
        /// </summary>
        private Dictionary<int, SourceSynchronizerWorkerItem> _sourceSynchronizerWorkerItems;

        private string connectionString;
        private string currentUser;

        private AuditManager auditManager;
        private LogAuditHelper _logAuditHelper;

        public AutoHealingsHelper(string connectionString, string currentUser, AuditManager auditManager, LogAuditHelper logAuditHelper, ref Dictionary<int, SourceSynchronizerWorkerItem> sourceSynchronizerWorkerItems)
        {
            // Set reference.
            this._sourceSynchronizerWorkerItems = sourceSynchronizerWorkerItems;

            this.connectionString = connectionString;
            this.currentUser = currentUser;

            this.auditManager = auditManager;

            this._logAuditHelper = logAuditHelper;
        }

        /// <summary>
        /// Applies matching AutoHealing actions to Resources and triggers a new pulling for the affected Monitoring Agents.
        /// </summary>
        public void Run()
        {
            string status = string.Empty;

            // Get Resource with a possible matching AutoHealing rule
            var resources = new CYNOVIK.Libraries.Core.ResourceManager(this.connectionString, this.currentUser).GetAllWhereAutoHealingHasOccurred();

            // This is a set, so an agent with several healed resources in one pass gets RunNow
            // only once.
            HashSet<int> monitoringAgentIDs = new HashSet<int>();

            // One timestamp is taken before the loop, so every rule attempted in this pass gets
            // the same LastAttempt and is checked against the same instant.
            DateTime attemptedTime = DateTime.UtcNow;
            AutoHealingManager autoHealingManager = new AutoHealingManager(this.connectionString, this.currentUser);

            foreach (Incoming.Resource resource in resources)
            {
                // This call is outside the try block, so an exception thrown while matching is not
                // caught by the handler below.
                AutoHealing ah = GetMatchedAutoHealing(resource);

                try
                {
                    // Check if matched AutoHealing is active
                    if (ah == null || !ah.IsActive)
                        continue;

                    // Check if time between attempt's has passed
                    if (ah.LastAttempt != null)
                    {
                        // This is the cooldown check. With LastAttempt 10:00:00 and TimeInterval
                        // 300, the rule is skipped until 10:05:00. At exactly 10:05:00 the sum is
                        // not greater, so the attempt goes ahead.
                        if (((DateTime)ah.LastAttempt).AddSeconds(ah.TimeInterval) > attemptedTime)
                            continue;
                    }

                    // Check if AutoHealing still have attempts left
                    if (ah.UsedAttempts < ah.Attempts)
                    {
                        // Run apply AutoHealing logic
                        ApiConnectionManager apiConnectionMonitoring = new ApiConnectionManager(resource.MonitorAgent.ServiceURL, resource.MonitorAgent.AuthenticationKey);

                        // If the agent is not alive, nothing is recorded and no attempt is used,
                        // so the rule is tried again on a later pass.
                        if (apiConnectionMonitoring.IsAlive())
                        {
                            // The agent's actions are listed for the resource's category and
                            // matched by id. If more than one action shares the id,
                            // SingleOrDefault throws and the catch below logs the failure.
                            Action action = apiConnectionMonitoring.Actions(resource.Category.Name).SingleOrDefault(a => a.ActionId == ah.Action);
                            if (action != null)
                            {
                                // A null response means the action's Method was none of the four
                                // verbs that ExecuteAction handles.
                                ApiResponse response = ExecuteAction(resource, apiConnectionMonitoring, action);

                                if (response != null)
                                {
                                    // Save MonitoringAgentId for store after the loop.
                                    monitoringAgentIDs.Add((int)resource.MonitorAgent.MonitorAgentId);

                                    // Only this branch increments UsedAttempts and sets
                                    // LastAttempt. Success here means the agent returned a
                                    // response, and its body is kept as ResultMessage.
                                    ah.UsedAttempts++;
                                    ah.LastAttempt = attemptedTime;
                                    ah.ResultMessage = response.Body;
                                    ah.State = AutoHealingState.Success;
                                    autoHealingManager.Attempt(ah, _logAuditHelper.CorrelationId);

                                    status = $"Executed action '{action.DisplayName}' in an attempt to auto heal the Resource: '{resource.Name}' ResourceId: {resource.ResourceId.Value}, AutoHealingId: {ah.AutoHealingId}, attempt {ah.UsedAttempts} of {ah.Attempts}";
                                    log.Info(status);
                                    auditManager.Save(_logAuditHelper.CreateLog(status, LogAuditStatus.Undetermined, LogAuditLevel.Informational));
                                }
                                else
                                {
                                    // UsedAttempts and LastAttempt are left unchanged, so this
                                    // failure uses up no attempt and starts no new cooldown.
                                    ah.State = AutoHealingState.Failed;
                                    autoHealingManager.Attempt(ah, _logAuditHelper.CorrelationId);

                                    status = $"Action '{action.DisplayName}' use a none implemented method '{action.Method}', could not auto heal the Resource: '{resource.Name}' ResourceId: {resource.ResourceId.Value}, AutoHealingId: {ah.AutoHealingId}";
                                    log.Error(status);
                                    auditManager.Save(_logAuditHelper.CreateLog(status, LogAuditStatus.Undetermined, LogAuditLevel.Major));
                                }
                            }
                            else
                            {
                                // The rule's action id is not offered by the agent for this
                                // category. As above, no attempt is counted.
                                ah.State = AutoHealingState.Failed;
                                autoHealingManager.Attempt(ah, _logAuditHelper.CorrelationId);

                                status = $"Action '{ah.ActionDisplayName}' with action id '{ah.Action}' was not found as a valid action, could not auto heal the Resource: '{resource.Name}' ResourceId: {resource.ResourceId.Value}, AutoHealingId: {ah.AutoHealingId}";
                                log.Error(status);
                                auditManager.Save(_logAuditHelper.CreateLog(status, LogAuditStatus.Undetermined, LogAuditLevel.Major));
                            }
                        }
                    }
                    // Check if AutoHealing attempts was used, and if no attempts left.
                    else if (ah.UsedAttempts == ah.Attempts && ah.State != AutoHealingState.Failed)
                    {
                        // This branch runs when the attempts are used up. The State != Failed
                        // guard means the warning is written only once, and later passes skip the
                        // rule silently. If UsedAttempts ever exceeds Attempts, neither branch
                        // runs.
                        ah.State = AutoHealingState.Failed;
                        autoHealingManager.Attempt(ah, _logAuditHelper.CorrelationId);

                        status = $"No attempts left, already used {ah.UsedAttempts} of {ah.Attempts} in a try to apply auto-healing on the Resource: '{resource.Name}' ResourceId: {resource.ResourceId.Value}, AutoHealingId: {ah.AutoHealingId}";
                        log.Warn(status);
                        auditManager.Save(_logAuditHelper.CreateLog(status, LogAuditStatus.Failed, LogAuditLevel.Warning));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above, such as a failed API call, is logged per
                    // resource so that the loop goes on with the next one.
                    status = $"Failed to apply auto-healing to the Resource: '{resource.Name}' ResourceId: {resource.ResourceId.Value}, AutoHealingId: {ah.AutoHealingId}";
                    log.Error(status, ex);
                    auditManager.Save(_logAuditHelper.CreateLog(status, LogAuditStatus.Failed, LogAuditLevel.Major));
                }
            }

            // Only agents whose action returned a response are in this set. Failed or skipped
            // rules trigger no pull.
            foreach (int agentId in monitoringAgentIDs)
            {
                // Run a new pulling when an auto healing action has been executed against the Monitor Service
                // This works only if the Service is running (and is not scheduled to Attempt to pause ;))
                if (this._sourceSynchronizerWorkerItems.ContainsKey(agentId) && !this._sourceSynchronizerWorkerItems[agentId].IsPausing && this._sourceSynchronizerWorkerItems[agentId].State != VALRITO.Libraries.Service.WorkItems.Base.WorkItemState.Paused)
                {
                    // The pull is skipped if the agent has no worker item, or if its item is
                    // pausing or already paused.
                    this._sourceSynchronizerWorkerItems[agentId].RunNow();
                }
            }
        }

        /// <summary>
        /// Maps the action's Method to an API call with an exact, case-sensitive comparison. POST
        /// and PUT send an ActionBody. DELETE and GET send a query string. Any other value, such as
        /// "post", returns null.
        /// </summary>
        private static ApiResponse ExecuteAction(Incoming.Resource resource, ApiConnectionManager apiConnectionMonitoring, Action action)
        {
            ApiResponse response = null;
            // Build payload body
            if (action.Method.Equals("POST"))
            {
                var ab = CreateActionBodyFromResource(resource);
                response = apiConnectionMonitoring.PostAction(action.Name, ab);
            }
            else if (action.Method.Equals("PUT"))
            {
                var ab = CreateActionBodyFromResource(resource);
                response = apiConnectionMonitoring.PutAction(action.Name, ab);
            }
            else if (action.Method.Equals("DELETE"))
            {
                string queryString = CreateQueryString(resource);
                response = apiConnectionMonitoring.DeleteAction(action.Name, queryString);
            }
            else if (action.Method.Equals("GET"))
            {
                string queryString = CreateQueryString(resource);
                response = apiConnectionMonitoring.GetAction(action.Name, queryString.ToString());
            }

            return response;
        }


        /// <summary>
        /// Builds the query without a leading "?". For example, name "web 01" in category "Disk"
        /// with no application gives "resourceName=web%2001&amp;categoryName=Disk", because spaces
        /// are not encoded as plus signs.
        /// </summary>
        private static string CreateQueryString(Incoming.Resource resource)
        {
            StringBuilder queryString = new StringBuilder();
            queryString.Append("resourceName=").Append(Flurl.Url.Encode(resource.Name, false));

            if (resource.Category != null)
                queryString.Append("&categoryName=").Append(Flurl.Url.Encode(resource.Category.Name, false));

            if (resource.Application != null)
                queryString.Append("&applicationName=").Append(Flurl.Url.Encode(resource.Application.Name, false));

            return queryString.ToString();
        }

        /// <summary>
        /// Gives the same fields as CreateQueryString as a body object. categoryName and
        /// applicationName stay unset when the resource has no category or application.
        /// </summary>
        private static ActionBody CreateActionBodyFromResource(Incoming.Resource resource)
        {
            var ab = new ActionBody { resourceName = resource.Name };
            if (resource.Category != null)
                ab.categoryName = resource.Category.Name;

            if (resource.Application != null)
                ab.applicationName = resource.Application.Name;

            return ab;
        }


        /// <summary>
        /// Returns the first rule whose Filter appears in the resource's LogText. Sorting
        /// descending puts non-empty filters first, in reverse alphabetical order, ahead of empty
        /// or null ones. A rule without a filter therefore acts as a fallback. Example: with
        /// filters "timeout", "disk" and an empty one, and LogText "disk full", "timeout" fails and
        /// "disk" is returned.
        /// </summary>
        private static Incoming.AutoHealing GetMatchedAutoHealing(Incoming.Resource resource)
        {
            foreach (var item in resource.AutoHealings.OrderByDescending(ah => ah.Filter))
            {
                if (!string.IsNullOrEmpty(item.Filter))
                {
                    // Contains is case-sensitive. The filter is trimmed but the log text is not,
                    // so " disk " still matches "disk full".
                    if (!resource.LogText.Contains(item.Filter.Trim()))
                        continue;
                    else
                        return item;
                }
                else
                    return item;
            }

            // Returns null when the resource has no rules or none matches, and Run then skips the
            // resource.
            return null;
        }
    }
}
