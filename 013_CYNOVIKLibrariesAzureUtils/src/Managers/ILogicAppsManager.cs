/*
 * Declares a contract for inspecting and controlling Logic Apps. It lists them, reads runs
 * filtered by date and status and ordered by OrderByEnum, lists a run's operations, reads the
 * trigger, toggles enablement, resubmits a run, and sends a raw request.
 */
using System;
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Api.v2;
using CYNOVIK.Libraries.Azure.Utils.Models;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;

namespace CYNOVIK.Libraries.Azure.Utils.Managers
{
    public interface ILogicAppsManager
    {
        List<LogicApp> GetLogicApps();

        LogicApp GetLogicAppByName(string logicAppName);

        /// <param name="byDate">Date to recover executions</param>
        /// <param name="orderBy">ASC or DESC</param>
        /// <param name="firstListOnly">Recover just the first list</param>
        List<LogicAppRun> GetLogicAppRunsByName(string logicAppName, DateTime? byDate = null, string status = null, OrderByEnum orderBy = OrderByEnum.ASC, bool firstListOnly = false);

        List<LogicAppOperation> GetLogicAppOperations(string logicAppName, string runName);

        string GetTrigger(string logicAppName);

        bool EnableLogicApp(string logicAppName);

        bool DisableLogicApp(string logicAppName);

        bool ResubmitRun(string logicAppName, string runId);

        /// <summary>
        /// Takes a URL rather than a Logic App name.
        /// </summary>
        ApiResponse GetRequest(string url);
    }
}
