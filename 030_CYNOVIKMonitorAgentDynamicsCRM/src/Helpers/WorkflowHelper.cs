/*
 * Turns stored Dynamics CRM workflow and processing-step run data into monitoring resources with a
 * status code and log text, and renders the history of one workflow or step as grid rows or a CSV
 * file. ConvertToResource loads evaluated records through the data-access classes and builds one
 * synthetic history entry per item. Evaluate then judges that entry for failure and for waiting
 * age, against warning and error thresholds taken from the global options or from a per-name
 * override. Resource names are made unique ignoring case by appending " [n]". GetUniqueFlow and
 * GetUniqueStep rebuild such suffixed names over records sorted by name and creation time, so that
 * a resource name can be mapped back to its record.
 */
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.File;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database.Extentions;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    /// <summary>
    /// Holds no state: every member is static and works only on its arguments and the current
    /// clock.
    /// </summary>
    public class WorkflowHelper
    {

        #region Resources

        /// <summary>
        /// Builds one Resource per workflow and then one per processing step, all in a single list.
        /// Steps are therefore made unique against the workflow names already added, and on a clash
        /// the step gets the suffix. If both queries return null the list is empty. The settings
        /// are only read here.
        /// </summary>
        internal static List<Resource> ConvertToResource(ref ExtendedServiceSettings _settings, DynamicsCRMObject crm)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;

            // Drops seconds and sub-second parts and fixes the offset at zero, so every threshold
            // in this call is measured from one whole-minute UTC instant. For example, 10:37:45.3
            // becomes 10:37:00.
            now = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, new TimeSpan(0, 0, 0));

            var result = new List<Resource>();

            WorkflowDataAccess wDataAccess = new WorkflowDataAccess(_settings.MonitorAgentConnectionString);
            // History is loaded back to now minus HistoryTimeSpan. The draft flag and the two
            // waiting flags passed to the query come from the global options, never from a
            // per-name override.
            List<DbWorkflowEvaluated> workflows = wDataAccess.SelectAllWithEvaluatedHistory(crm.DynamicsInstance, now.Subtract(crm.WorkflowOptions.HistoryTimeSpan), crm.WorkflowOptions.IncludeDraft, crm.WorkflowOptions.TimeEvaluateSuspendedWaiting, crm.WorkflowOptions.TimeEvaluateReadyWaitingForResources);
   

            // A null result adds no workflows, but the processing-step part below still runs.
            if (workflows != null)
            {
                #region Workflows

                foreach (var wf in workflows)
                {

                    var res = new Resource
                    {
                        Name = wf.Name,
                        Description = wf.Description,
                        CategoryId = DynamicsCRMCategories.Workflow + wf.Category,
                        ApplicationId = crm.ApplicationId
                    };

                    // While a fetch error is recorded and is less than an hour old, the item is
                    // reported as Unknown instead of evaluated. After an hour the stored data is
                    // evaluated again even if the error is still set. For example, an error at
                    // 09:10 UTC gives Unknown until 10:10.
                    if (crm.WorkflowsError == null || crm.WorkflowsError.UtcDateTime.Add(TimeSpan.FromHours(1)) < DateTime.UtcNow)
                    {
                        // The global options are the default. The first specific entry whose name
                        // matches through Compare replaces them as a whole, both the thresholds
                        // and the waiting flags used below.
                        var evaluateTime = crm.WorkflowOptions;

                        //Override time options globally
                        var overrideOptions = crm.WorkflowSpecifics.FirstOrDefault(s => s.Name.Compare(wf.Name));

                        if (overrideOptions != null)
                        {
                            evaluateTime = overrideOptions;
                        }

                        // The item is summarised by this one virtual entry instead of its real
                        // runs. It stays Succeeded by default, with CreatedOn set to the oldest
                        // waiting entry or to now. With CompletedOn left empty, Evaluate treats it
                        // as open, and an open Succeeded entry is never aged, so it gives Ok.
                        DbWorkflowHistory virtualStep = new DbWorkflowHistory()
                        {
                            Status = Models.Data.WorkflowStatus.Succeeded,
                            CreatedOn = (wf.MinWaitingCreatedOn ?? now) //Default to Succeded
                        };

                        /*
                         Notes:
                         Started On / Completed On - https://msdn.microsoft.com/en-us/library/gg309413.aspx
                         Status - https://msdn.microsoft.com/en-us/library/gg309398.aspx
                         */
                        if (crm.WorkflowOptions.ErrorFailedWorkflow && wf.HasFailed)
                        {
                            // Failure wins over waiting. Setting CompletedOn sends the entry down
                            // Evaluate's completed branch, which is the only place a Failed status
                            // becomes Error.
                            virtualStep.Status = Models.Data.WorkflowStatus.Failed;
                            virtualStep.CompletedOn = wf.ErrorCompletedOn;
                        }
                        else if (!wf.HasFailed && wf.MinWaitingCreatedOn != null) // Only show as waiting if no error and we have a waiting step
                        {
                            // When both flags are set, WaitingForResources is chosen first. When
                            // neither is set, the entry stays Succeeded and Evaluate never ages
                            // it.
                            if (evaluateTime.TimeEvaluateReadyWaitingForResources)
                            {
                                virtualStep.Status = Models.Data.WorkflowStatus.WaitingForResources;
                            }
                            else if (evaluateTime.TimeEvaluateSuspendedWaiting)
                            {
                                virtualStep.Status = Models.Data.WorkflowStatus.Waiting;
                            }
                        }

                        // Replaces whatever History held, so the loop below judges only the
                        // virtual entry.
                        wf.History = new List<DbWorkflowHistory>() { virtualStep };

                        // Both thresholds are instants in the past. For example, with now at
                        // 10:00, an ErrorTimeSpan of 2h and a WarningTimeSpan of 30m, errorTime is
                        // 08:00 and warningTime is 09:30. An open entry created at 09:00 then
                        // gives Warning.
                        DateTimeOffset errorTime = now.Subtract(evaluateTime.ErrorTimeSpan);
                        DateTimeOffset warningTime = now.Subtract(evaluateTime.WarningTimeSpan);
                        // Draft gives Error and skips history evaluation. An unrecognised state
                        // gives Unknown, which the history loop can raise to Warning or Error, but
                        // an Ok result leaves it Unknown.
                        var code = GetStatusCodeFromState(wf.State, out string logText);

                        //Only evaluate if we have not yet determined it is in draft
                        if (code != ResourceStatusCode.Error)
                        {
                            string logTextSecond = null;
                            foreach (var h in wf.History)
                            {
                                // Cleared entries cannot affect the status.
                                if (h.IsCleared)
                                    continue;

                                // Error ends the scan at once. A Warning is kept but can still be
                                // raised by a later entry, and an Ok result never lowers an
                                // earlier Warning.
                                var tmpCode = Evaluate(warningTime, errorTime, evaluateTime, h, "Workflow", out logTextSecond);

                                if (tmpCode == ResourceStatusCode.Error)
                                {
                                    code = tmpCode;
                                    break;
                                }
                                else if (tmpCode == ResourceStatusCode.Warning)
                                {
                                    code = tmpCode;
                                }

                            }

                            // Only the text of the last evaluated entry is used. It is joined to
                            // the state text with ", ", for example "Could not get status,
                            // Workflow failed".
                            if (code != ResourceStatusCode.Ok && logTextSecond != null)
                            {
                                if (string.IsNullOrWhiteSpace(logText))
                                {
                                    logText = logTextSecond;
                                }
                                else
                                {
                                    logText += ", " + logTextSecond;
                                }
                            }
                        }



                        res.StatusCode = code;
                        res.LogText = logText;
                    }
                    else
                    {
                        // This path covers the fetch-error window from the check above, so the
                        // stored data is not judged at all.
                        res.StatusCode = ResourceStatusCode.Unknown;

                        // The type check is exact, so only a MessageSecurityException itself, and
                        // not a subclass, that also has an inner exception gets the detailed text
                        // with the instance name and the inner message.
                        if (crm.WorkflowsError != null && crm.WorkflowsError.Exception.GetType() == typeof(System.ServiceModel.Security.MessageSecurityException) && crm.WorkflowsError.Exception.InnerException != null)
                        {
                            res.LogText = string.Format("The Monitor Agent could not logon and get workflow information from Dynamics CRM. Check the Organization Uri and credentials for instance with name '{0}'.\r\nError : '{1}', see diagnostic log for more information", crm.Name, crm.WorkflowsError.Exception.InnerException.Message);
                        }
                        else
                        {
                            res.LogText = "The Monitor Agent could not logon and get workflow information from Dynamics CRM, see diagnostic log for more information";
                        }
                    }

                    // Checks the name against every resource added so far, ignoring case. Null
                    // means the plain name is free. For example, "Order" then "order" then "ORDER"
                    // end up as "Order", "order [1]" and "ORDER [2]", with nameCount 2 for the
                    // last.
                    string name = GetUniqueNameAndCount(result.Select(r => r.Name), res.Name, out var nameCount);

                    if (name != null)
                    {
                        // The original name and the count go in front of the record's own
                        // description.
                        res.Description = string.Format("Original name is: {0}. The [{1}] at the end is to handle the fact that Resources in Integration Manager are unique by case ignored names.\r\n----------------------\r\n{2}", res.Name, nameCount, wf.Description);
                        res.Name = name;
                    }

                    result.Add(res);
                }

                #endregion
            }

            // Second pass, for processing steps. It uses the same connection string, and the
            // history window and waiting flags again come from the global options.
            ProcessingStepDataAccess pDataAccess = new ProcessingStepDataAccess(_settings.MonitorAgentConnectionString);

            List<DbProcessingStepEvaluated> processingSteps = pDataAccess.SelectAllWithEvaluatedHistory(crm.DynamicsInstance, now.Subtract(crm.WorkflowOptions.HistoryTimeSpan), crm.WorkflowOptions.TimeEvaluateSuspendedWaiting, crm.WorkflowOptions.TimeEvaluateReadyWaitingForResources);

            if (processingSteps != null)
            {
                #region Processing Steps

                foreach (var ps in processingSteps)
                {

                    var res = new Resource
                    {
                        Name = ps.Name,
                        Description = string.Format("Solution: {0}\r\nVersion: {1}\r\nDescription: {2}", ps.SolutionName, ps.Version, ps.Description),
                        CategoryId = DynamicsCRMCategories.ProcessingStep,
                        ApplicationId = crm.ApplicationId
                    };

                    // Same one-hour rule as for workflows, but using the error recorded for the
                    // processing-step fetch.
                    if (crm.ProcessingStepsError == null || crm.ProcessingStepsError.UtcDateTime.Add(TimeSpan.FromHours(1)) < DateTime.UtcNow)
                    {
                        var evaluateTime = crm.WorkflowOptions;

                        //Override time options globally
                        var overrideOptions = crm.ProcessingStepSpecifics.FirstOrDefault(s => s.Name.Compare(ps.Name));

                        if (overrideOptions != null)
                        {
                            evaluateTime = overrideOptions;
                        }

                        // Same virtual-entry summary as for workflows: Succeeded by default, open,
                        // and created at the oldest waiting entry or at now.
                        DbWorkflowHistory virtualStep = new DbWorkflowHistory()
                        {
                            Status = Models.Data.WorkflowStatus.Succeeded,
                            CreatedOn = (ps.MinWaitingCreatedOn ?? now) //Default to Succeded
                        };

                        /*
                         Notes:
                         Started On / Completed On - https://msdn.microsoft.com/en-us/library/gg309413.aspx
                         Status - https://msdn.microsoft.com/en-us/library/gg309398.aspx
                         */
                        if (crm.WorkflowOptions.ErrorFailedProcessingStep && ps.HasFailed)
                        {
                            // The failure switch is read from the global options, like the
                            // workflow one. Setting CompletedOn makes Evaluate report Error.
                            virtualStep.Status = Models.Data.WorkflowStatus.Failed;
                            virtualStep.CompletedOn = ps.ErrorCompletedOn;
                        }
                        else if (!ps.HasFailed && ps.MinWaitingCreatedOn != null) // Only show as waiting if no error and we have a waiting step
                        {
                            if (evaluateTime.TimeEvaluateReadyWaitingForResources)
                            {
                                virtualStep.Status = Models.Data.WorkflowStatus.WaitingForResources;
                            }
                            else if (evaluateTime.TimeEvaluateSuspendedWaiting)
                            {
                                virtualStep.Status = Models.Data.WorkflowStatus.Waiting;
                            }
                        }

                        ps.History = new List<DbWorkflowHistory>() { virtualStep };

                        DateTimeOffset errorTime = now.Subtract(evaluateTime.ErrorTimeSpan);
                        DateTimeOffset warningTime = now.Subtract(evaluateTime.WarningTimeSpan);
                        // Processing steps have no state mapping, so the status comes only from
                        // the history entries, starting from Ok with empty text.
                        string logText = string.Empty;
                        var code = ResourceStatusCode.Ok;

                        //Only evaluate if we have not yet determined it is in draft
                        if (code != ResourceStatusCode.Error)
                        {
                            string logTextSecond = null;

                            //Enumerate desc order by CompletedOn for less noise in evaluation
                            foreach (var h in ps.History.OrderBy(u => u.CompletedOn != null).ThenByDescending(u => u.CompletedOn))
                            {
                                // Open entries sort first, because false orders before true, and
                                // completed ones follow with the newest completion first. Error
                                // stops the scan and Warning continues. The first completed entry
                                // judged Ok also stops it, so older completed runs are not read.
                                var tmpCode = Evaluate(warningTime, errorTime, evaluateTime, h, "Processing step", out logTextSecond);

                                if (tmpCode == ResourceStatusCode.Error)
                                {
                                    code = tmpCode;
                                    break;
                                }
                                else if (tmpCode == ResourceStatusCode.Warning)
                                {
                                    code = tmpCode;
                                    continue;
                                }
                                else if (tmpCode == ResourceStatusCode.Ok)
                                {
                                    //If we find a sucessful without an issue then break out
                                    if (h.CompletedOn != null)
                                    {
                                        break;
                                    }
                                }

                            }

                            // Unlike workflows there is no state text to join, so the entry's text
                            // is used on its own.
                            if (code != ResourceStatusCode.Ok && logTextSecond != null)
                            {
                                logText = logTextSecond;
                            }
                        }



                        res.StatusCode = code;
                        res.LogText = logText;
                    }
                    else
                    {
                        // The item is reported as Unknown while the processing-step fetch error is
                        // under an hour old.
                        res.StatusCode = ResourceStatusCode.Unknown;

                        // The exact-type rule is the same as for workflows, applied to the
                        // processing-step fetch error.
                        if (crm.ProcessingStepsError != null && crm.ProcessingStepsError.Exception.GetType() == typeof(System.ServiceModel.Security.MessageSecurityException) && crm.ProcessingStepsError.Exception.InnerException != null)
                        {
                            res.LogText = string.Format("The Monitor Agent could not logon and get processing step information from Dynamics CRM. Check the Organization Uri and credentials for instance with name '{0}'.\r\nError : '{1}', see diagnostic log for more information", crm.Name, crm.ProcessingStepsError.Exception.InnerException.Message);
                        }
                        else
                        {
                            res.LogText = "The Monitor Agent could not logon and get processing step information from Dynamics CRM, see diagnostic log for more information";
                        }
                    }

                    // Checks against all workflow names and all earlier steps. For example, with a
                    // workflow named "Sync", a step "sync" becomes "sync [1]".
                    string name = GetUniqueNameAndCount(result.Select(r => r.Name), res.Name, out var nameCount);

                    if (name != null)
                    {
                        // The record's Description is used here, not the Solution and Version text
                        // composed into the resource description above.
                        res.Description = string.Format("Original name is: {0}. The [{1}] at the end is to handle the fact that Resources in Integration Manager are unique by case ignored names.\r\n----------------------\r\n{2}", res.Name, nameCount, ps.Description);
                        res.Name = name;
                    }
                    result.Add(res);
                }

                #endregion
            }

            return result;
        }

        /// <summary>
        /// Finds the smallest n, starting at 0, for which the name plus AppendCount(n) matches
        /// nothing in result when compared ignoring case under the current culture. It returns
        /// "name [n]" when n is above 0 and null when the bare name is free, and always sets
        /// nameCount to n. Each try rescans the whole sequence.
        /// </summary>
        private static string GetUniqueNameAndCount(IEnumerable<string> result, string resourceName, out int nameCount)
        {
            int cnt = 0;

            while (result.Any(r => string.Compare(r, $"{resourceName}{AppendCount(cnt)}", true) == 0))
            {
                cnt++;
            }
            nameCount = cnt;
            if (cnt > 0)
            {
                return string.Format("{0} [{1}]", resourceName, cnt);
            }

            return null;
        }

        /// <summary>
        /// The suffix format matches the one built in GetUniqueNameAndCount, and n of 0 yields no
        /// suffix, so the first try there is the bare name.
        /// </summary>
        private static string AppendCount(int cnt)
        {
            if (cnt > 0)
            {
                return string.Format(" [{0}]", cnt);
            }

            return string.Empty;
        }

        /// <summary>
        /// State 1 maps to Ok with empty text, and 0 maps to Error with the text "Draft". Any other
        /// value gives Unknown with the text "Could not get status".
        /// </summary>
        private static ResourceStatusCode GetStatusCodeFromState(int state, out string logText)
        {
            switch (state)
            {
                case 1:
                    logText = "";
                    return ResourceStatusCode.Ok;
                case 0:
                    logText = "Draft";
                    return ResourceStatusCode.Error;
            }

            logText = "Could not get status";
            return ResourceStatusCode.Unknown;
        }

        #endregion

        #region ConvertToGrid

        /// <summary>
        /// Produces one row per stored history entry, in stored order, with each entry judged on
        /// its own against the per-name or global thresholds. A null History yields an empty list.
        /// </summary>
        internal static List<WorkflowHistoryRowViewModel> ConvertHistoryToGrid(DbWorkflow workflow, ref ExtendedServiceSettings _settings, string resourceName, DynamicsCRMObject crm)
        {
            var result = new List<WorkflowHistoryRowViewModel>();

            // Uses local time cut to the minute. Passed to Evaluate, these DateTime values convert
            // implicitly to DateTimeOffset using the local offset.
            DateTime now = DateTime.Now;

            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            IWorkflowTime evaluateTime = crm.WorkflowOptions;

            //Override time options globally
            var overrideOptions = crm.WorkflowSpecifics.FirstOrDefault(s => s.Name.Compare(workflow.Name));

            if (overrideOptions != null)
            {
                evaluateTime = overrideOptions;
            }

            DateTime errorTime = now.Subtract(evaluateTime.ErrorTimeSpan);
            DateTime warningTime = now.Subtract(evaluateTime.WarningTimeSpan);

            if (workflow.History != null)
            {
                int index = 0;

                foreach (var h in workflow.History)
                {
                    // Every entry is judged, cleared or not, so a cleared entry keeps its
                    // evaluated code in the row.
                    var code = Evaluate(warningTime, errorTime, evaluateTime, h, "Workflow", out var logText);
                    string timeUsed = string.Empty;

                    // Time used is CompletedOn minus CreatedOn in readable form. Open entries show
                    // "-".
                    if (h.CompletedOn != null)
                    {
                        timeUsed = h.CompletedOn.Value.Subtract(h.CreatedOn).ToReadableString();
                    }
                    else
                    {
                        timeUsed = "-";
                    }

                    //Reset view because if a Error record this will display read as the code is overriden above

                    if (h.IsCleared)
                    {
                        // Only the evaluation text is blanked. The code stays as evaluated, unlike
                        // the CSV export, which also forces Ok.
                        logText = "";
                    }

                    // Index counts rows from 0 in output order. LogText joins the evaluation text
                    // and FriendlyMessage with a space, so it carries a stray space when either
                    // part is empty. Dates are turned to local time and formatted in the
                    // configured culture, and a missing completion shows "N/A".
                    result.Add(new WorkflowHistoryRowViewModel()
                    {
                        Index = index++,
                        Id = h.WorkflowHistoryId,
                        OperationState = string.Format("{0}", h.OperationState),
                        Status = string.Format("{0}", h.Status),
                        CreatedOn = h.CreatedOn.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo),
                        CompletedOn = h.CompletedOn == null ? "N/A" : h.CompletedOn.Value.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo),
                        StatusCode = code,
                        IsCleared = h.IsCleared,
                        TimeUsed = timeUsed,
                        LogText = $"{logText} {h.FriendlyMessage ?? ""}",
                        ErrorMessage = h.Message,
                        RegardingObjectName = h.RegardingObjectName,
                        RegardingObjectId = h.RegardingObjectId.ToString(),
                        RegardingEntityType = h.RegardingEntityType
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Same as the workflow grid, but the override is looked up among the processing-step
        /// specifics.
        /// </summary>
        internal static List<WorkflowHistoryRowViewModel> ConvertHistoryToGrid(DbProcessingStep processingStep, ref ExtendedServiceSettings _settings, string resourceName, DynamicsCRMObject crm)
        {
            var result = new List<WorkflowHistoryRowViewModel>();

            DateTime now = DateTime.Now;

            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            IWorkflowTime evaluateTime = crm.WorkflowOptions;

            //Override time options globally
            var overrideOptions = crm.ProcessingStepSpecifics.FirstOrDefault(s => s.Name.Compare(processingStep.Name));

            if (overrideOptions != null)
            {
                evaluateTime = overrideOptions;
            }

            DateTime errorTime = now.Subtract(evaluateTime.ErrorTimeSpan);
            DateTime warningTime = now.Subtract(evaluateTime.WarningTimeSpan);

            if (processingStep.History != null)
            {
                int index = 0;

                foreach (var h in processingStep.History)
                {
                    // Each entry is judged on its own. There is no break on Error here, so every
                    // entry gets a row.
                    var code = Evaluate(warningTime, errorTime, evaluateTime, h, "Processing step", out string logText);
                    string timeUsed = string.Empty;

                    if (h.CompletedOn != null)
                    {
                        timeUsed = h.CompletedOn.Value.Subtract(h.CreatedOn).ToReadableString();
                    }
                    else
                    {
                        timeUsed = "-";
                    }

                    if (h.IsCleared)
                    {
                        logText = "";
                    }

                    result.Add(new WorkflowHistoryRowViewModel()
                    {
                        Index = index++,
                        Id = h.WorkflowHistoryId,
                        OperationState = string.Format("{0}", h.OperationState),
                        Status = string.Format("{0}", h.Status),
                        CreatedOn = h.CreatedOn.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo),
                        CompletedOn = h.CompletedOn == null ? "N/A" : h.CompletedOn.Value.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo),
                        StatusCode = code,
                        IsCleared = h.IsCleared,
                        TimeUsed = timeUsed,
                        LogText = $"{logText} {h.FriendlyMessage ?? ""}",
                        ErrorMessage = h.Message,
                        RegardingObjectName = h.RegardingObjectName,
                        RegardingObjectId = h.RegardingObjectId.ToString(),
                        RegardingEntityType = h.RegardingEntityType
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Judges one history entry. A completed entry is Error only when it failed. An open entry
        /// is aged only for the waiting statuses that the options switch on. Anything else is Ok
        /// with empty text.
        /// </summary>
        internal static ResourceStatusCode Evaluate(DateTimeOffset allowedWarningDate, DateTimeOffset allowedErrorDate, IWorkflowTime validate, DbWorkflowHistory history, string entityType, out string logText)
        {
            var code = ResourceStatusCode.Ok;

            logText = "";

            // A completed entry with any status other than Failed is Ok, however long it took.
            if (history.CompletedOn != null)
            {
                if (history.Status == Models.Data.WorkflowStatus.Failed)
                {
                    code = ResourceStatusCode.Error;
                    logText += string.Format("{0} failed", entityType);
                }
            }
            else
            {
                // Open entries in other statuses, such as Succeeded on the virtual entry, are left
                // Ok.
                if (!((int)history.Status == (int)Models.Data.WorkflowStatus.WaitingForResources && validate.TimeEvaluateReadyWaitingForResources) &&
                    !(history.Status == Models.Data.WorkflowStatus.Waiting && validate.TimeEvaluateSuspendedWaiting))
                {
                    // Do not analyse if we do not validate these steps
                }
                else if (IsRunOld(history.CreatedOn, allowedErrorDate))
                {
                    // Error is tested before Warning, so an entry past both limits gets Error. The
                    // message quotes the configured span, not the actual age.
                    code = ResourceStatusCode.Error;
                    logText += string.Format("{0} has not completed run within defined time of {1}", entityType, validate.ErrorTimeSpan.ToReadableString());
                }
                else if (IsRunOld(history.CreatedOn, allowedWarningDate))
                {
                    code = ResourceStatusCode.Warning;
                    logText += string.Format("{0} has not completed run within defined time of {1}", entityType, validate.WarningTimeSpan.ToReadableString());
                }
            }

            return code;
        }

        #endregion

        #region History Update

        /// <summary>
        /// Walks the workflows ordered by name and then creation time, suffixing each against the
        /// earlier ones exactly as GetUniqueNameAndCount does. It returns the first whose resulting
        /// name equals resourceName, compared with case, or null if none matches.
        /// </summary>
        internal static DbWorkflow GetUniqueFlow(string resourceName, List<DbWorkflow> dbWorkflows)
        {
            DbWorkflow step = null;
            List<string> unames = new List<string>();

            foreach (var flow in dbWorkflows.OrderBy(w => w.Name).ThenBy(w => w.CreatedOn))
            {
                var name = GetUniqueNameAndCount(unames, flow.Name, out var nameCount);
                string uname;

                if (name != null)
                {
                    uname = name;
                }
                else
                {
                    uname = flow.Name;
                }

                // The match is case-sensitive, since suffixed names may differ from each other
                // only in case.
                if (resourceName == uname)
                {
                    step = flow;
                    break;
                }

                // Each name is added after its check, so later duplicates receive higher counts.
                unames.Add(uname);
            }

            return step;
        }

        /// <summary>
        /// Rebuilds the single name space of ConvertToResource, workflows first and then steps, and
        /// returns the step whose suffixed name equals resourceName, or null.
        /// </summary>
        internal static DbProcessingStep GetUniqueStep(string resourceName, List<DbProcessingStep> dbProcessingSteps, IEnumerable<DbWorkflow> dbWorkflows)
        {
            DbProcessingStep step = null;
            List<string> unames = new List<string>();

            // ConvertToResource names the workflows first and suffixes a step against their names
            // too, so the workflows' names are handed out first here, in GetUniqueFlow's order.
            foreach (var flow in dbWorkflows.OrderBy(w => w.Name).ThenBy(w => w.CreatedOn))
            {
                unames.Add(GetUniqueNameAndCount(unames, flow.Name, out _) ?? flow.Name);
            }

            // Steps are suffixed against every workflow name and every earlier step, each ordered
            // by name and then creation time.
            foreach (var weg in dbProcessingSteps.OrderBy(w => w.Name).ThenBy(w => w.CreatedOn))
            {
                var name = GetUniqueNameAndCount(unames, weg.Name, out var nameCount);
                string uname;

                if (name != null)
                {
                    uname = name;
                }
                else
                {
                    uname = weg.Name;
                }

                if (resourceName == uname)
                {
                    step = weg;
                    break;
                }

                unames.Add(uname);
            }

            return step;
        }

        #endregion

        #region CSV

        /// <summary>
        /// Writes a ten-column header, then one record per history entry, with open entries first
        /// and then completed ones newest first. Cleared entries are written as Ok with no text.
        /// The text is wrapped by AuditHelper as a file named after the instance and the workflow.
        /// </summary>
        internal static Transfer ConvertHistoryToCSV(DbWorkflow workflow, ref ExtendedServiceSettings _settings, string resourceName, DynamicsCRMObject crm, string delimiter)
        {
            DateTime now = DateTime.Now;

            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            IWorkflowTime evaluateTime = crm.WorkflowOptions;

            //Override time options globally
            var overrideOptions = crm.WorkflowSpecifics.FirstOrDefault(s => s.Name.Compare(workflow.Name));

            if (overrideOptions != null)
            {
                evaluateTime = overrideOptions;
            }

            DateTime errorTime = now.Subtract(evaluateTime.ErrorTimeSpan);
            DateTime warningTime = now.Subtract(evaluateTime.WarningTimeSpan);

            var sb = new System.IO.StringWriter();

            using (var csv = new CsvHelper.CsvWriter(sb))
            {
                // The caller's delimiter applies to the header and to every record alike.
                csv.Configuration.Delimiter = delimiter;

                csv.WriteField("StatusCode");
                csv.WriteField("Status");
                csv.WriteField("RegardingEntityType");
                csv.WriteField("RegardingObjectId");
                csv.WriteField("RegardingObjectName");
                csv.WriteField("CreatedOn");
                csv.WriteField("StartedOn");
                csv.WriteField("CompletedOn");
                csv.WriteField("Time");
                csv.WriteField("Log Text");
                csv.NextRecord();

                if (workflow.History != null)
                {
                    foreach (var h in workflow.History.OrderBy(u => u.CompletedOn != null).ThenByDescending(u => u.CompletedOn))
                    {
                        // Thresholds come from local time cut to the minute, the same as in the
                        // grid.
                        var code = Evaluate(warningTime, errorTime, evaluateTime, h, "Workflow", out var logText);

                        if (h.IsCleared)
                        {
                            //Reset view because if a Error record this will display read as the code is overriden above
                            logText = "";
                            code = ResourceStatusCode.Ok;
                        }

                        string timeUsed = string.Empty;

                        if (h.CompletedOn != null)
                        {
                            timeUsed = h.CompletedOn.Value.Subtract(h.CreatedOn).ToReadableString();
                        }
                        else
                        {
                            timeUsed = "-";
                        }

                        // Fields follow the header order. Unlike the grid, a missing StartedOn or
                        // CompletedOn is written as an empty field.
                        csv.WriteField(code);


                        csv.WriteField(h.Status);
                        csv.WriteField(h.RegardingEntityType);
                        csv.WriteField(h.RegardingObjectId.ToString());
                        csv.WriteField(h.RegardingObjectName);
                        csv.WriteField(h.CreatedOn.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo));
                        csv.WriteField(h.StartedOn != null ? h.StartedOn.Value.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo) : "");
                        csv.WriteField(h.CompletedOn != null ? h.CompletedOn.Value.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo) : "");
                        csv.WriteField(timeUsed);
                        csv.WriteField(logText);

                        csv.NextRecord();
                    }

                }


            }

            // The file name joins the instance and workflow names as given.
            var result = AuditHelper.GetCsvFile(sb.ToString(), string.Format("WorkflowHistory-{0}-{1}.csv", crm.Name, workflow.Name));

            return result;
        }

        /// <summary>
        /// Same export for a processing step, with the override taken from the processing-step
        /// specifics. The file name keeps the WorkflowHistory prefix.
        /// </summary>
        internal static Transfer ConvertHistoryToCSV(DbProcessingStep processingStep, ref ExtendedServiceSettings _settings, string resourceName, DynamicsCRMObject crm, string delimiter)
        {
            DateTime now = DateTime.Now;

            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            IWorkflowTime evaluateTime = crm.WorkflowOptions;

            //Override time options globally
            var overrideOptions = crm.ProcessingStepSpecifics.FirstOrDefault(s => s.Name.Compare(processingStep.Name));

            if (overrideOptions != null)
            {
                evaluateTime = overrideOptions;
            }

            DateTime errorTime = now.Subtract(evaluateTime.ErrorTimeSpan);
            DateTime warningTime = now.Subtract(evaluateTime.WarningTimeSpan);

            var sb = new System.IO.StringWriter();

            using (var csv = new CsvHelper.CsvWriter(sb))
            {
                csv.Configuration.Delimiter = delimiter;

                csv.WriteField("StatusCode");
                csv.WriteField("Status");
                csv.WriteField("RegardingEntityType");
                csv.WriteField("RegardingObjectId");
                csv.WriteField("RegardingObjectName");
                csv.WriteField("CreatedOn");
                csv.WriteField("StartedOn");
                csv.WriteField("CompletedOn");
                csv.WriteField("Time");
                csv.WriteField("Log Text");
                csv.NextRecord();

                if (processingStep.History != null)
                {
                    foreach (var h in processingStep.History.OrderBy(u => u.CompletedOn != null).ThenByDescending(u => u.CompletedOn))
                    {
                        var code = Evaluate(warningTime, errorTime, evaluateTime, h, "Processing step", out string logText);

                        if (h.IsCleared)
                        {
                            //Reset view because if a Error record this will display read as the code is overriden above
                            logText = "";
                            code = ResourceStatusCode.Ok;
                        }

                        string timeUsed = string.Empty;

                        if (h.CompletedOn != null)
                        {
                            timeUsed = h.CompletedOn.Value.Subtract(h.CreatedOn).ToReadableString();
                        }
                        else
                        {
                            timeUsed = "-";
                        }

                        // The ten fields are written in header order, with empty date fields when
                        // a date is missing.
                        csv.WriteField(code);

                        csv.WriteField(h.Status);
                        csv.WriteField(h.RegardingEntityType);
                        csv.WriteField(h.RegardingObjectId.ToString());
                        csv.WriteField(h.RegardingObjectName);
                        csv.WriteField(h.CreatedOn.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo));
                        csv.WriteField(h.StartedOn != null ? h.StartedOn.Value.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo) : "");
                        csv.WriteField(h.CompletedOn != null ? h.CompletedOn.Value.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo) : "");
                        csv.WriteField(timeUsed);
                        csv.WriteField(logText);
                        csv.NextRecord();
                    }

                }


            }

            // The file name uses the step name as given.
            var result = AuditHelper.GetCsvFile(sb.ToString(), string.Format("WorkflowHistory-{0}-{1}.csv", crm.Name, processingStep.Name));

            return result;
        }

        #endregion

        /// <summary>
        /// Returns true when the entry was created at or before the allowed instant.
        /// DateTimeOffset.Compare orders by UTC instant, so differing offsets do not matter. For
        /// example, created at 08:00 with an allowed instant of 08:00 counts as old.
        /// </summary>
        private static bool IsRunOld(DateTimeOffset logonDate, DateTimeOffset allowedDate)
        {
            if (DateTimeOffset.Compare(logonDate, allowedDate) <= 0)
            {
                return true;
            }
            return false;
        }

    }

}
