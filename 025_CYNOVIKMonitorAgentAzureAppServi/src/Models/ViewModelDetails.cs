/*
 * Wraps a LogicApp for display. The constructor copies the source's fields, and the class adds a
 * portal link and fixed-format timestamps.
 */
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using System;

namespace CYNOVIK.MonitorAgent.AzureAppServices.Models
{
    [Serializable]
    public class ViewModelDetails : LogicApp
    {
        /// <summary>
        /// Exactly thirteen members are copied. Any other LogicApp member keeps its default value
        /// in the view model.
        /// </summary>
        public ViewModelDetails(LogicApp logicApp)
        {
            name = logicApp.name;
            id = logicApp.id;
            state = logicApp.state;
            location = logicApp.location;
            type = logicApp.type;
            resourceGroup = logicApp.resourceGroup;
            subscriptionId = logicApp.subscriptionId;
            tenantId = logicApp.tenantId;
            createdTime = logicApp.createdTime;
            changedTime = logicApp.changedTime;
            runs = logicApp.runs;
            lastRun = logicApp.lastRun;
            subscriptionName = logicApp.subscriptionName;
        }

        public string LinkToLogicApp
        {
            get
            {
                // Builds the portal path from subscriptionId, resourceGroup and name, in that
                // order. Each value is inserted exactly as stored.
                return string.Format("https://portal.azure.com/#resource/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Logic/workflows/{2}",
                                        subscriptionId,
                                        resourceGroup,
                                        name);
            }
        }

        public string createdTimeFormatted
        {
            get
            {
                // The pattern uses a 24-hour clock and seven fractional-second digits. Its ':' is
                // the current culture's time separator, so output can differ by culture.
                return createdTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            }
        }

        public string changedTimeFormatted
        {
            get
            {
                return changedTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            }
        }
    }
}
