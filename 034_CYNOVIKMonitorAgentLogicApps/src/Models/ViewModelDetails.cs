/*
 * Wraps a fetched LogicApp for display. The constructor copies its fields and keeps the
 * subscription and settings for later formatting. lastRun is recomputed here as the first run that
 * has an end time, whereas the monitor work item takes the first run regardless. The formatted
 * properties pass the settings' CultureInfo name to LogHelper.GetCultureDateTimeFormat. The
 * last-run properties return an empty string when there is no such run.
 */
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Azure.Utils.Managers;
using CYNOVIK.Libraries.Azure.Utils.Models.LogicApps;
using CYNOVIK.MonitorAgent.LogicApps.Helpers;
using CYNOVIK.MonitorAgent.LogicApps.Models.Settings;
using System;
using System.Linq;

namespace CYNOVIK.MonitorAgent.LogicApps.Models
{
    [Serializable()]
    public class ViewModelDetails : LogicApp
    {
        private SubscriptionSettings subscription = null;
        private SettingsModel settingsModel = null; 

        public ViewModelDetails(LogicApp logicApp, SubscriptionSettings subscription, SettingsModel settings)
        {
            this.subscription = subscription;
            this.settingsModel = settings;
            this.name = logicApp.name;
            this.id = logicApp.id;
            this.state = logicApp.state;
            this.location = logicApp.location;
            this.type = logicApp.type;
            this.resourceGroup = logicApp.resourceGroup;
            this.subscriptionId = logicApp.subscriptionId;
            this.tenantId = logicApp.tenantId;
            this.createdTime = logicApp.createdTime;
            this.changedTime = logicApp.changedTime;
            this.runs = logicApp.runs;
            // Requires logicApp.runs to be non-null; a run without endTime is passed over, so
            // lastRun may be an older entry than runs[0].
            this.lastRun = logicApp.runs.FirstOrDefault(la => la.endTime.HasValue);
            this.subscriptionName = logicApp.subscriptionName;
        }
        
        public string LinkToLogicApp
        {
            get { return string.Format("https://portal.azure.com/#resource/subscriptions/{0}/resourceGroups/{1}/providers/Microsoft.Logic/workflows/{2}", this.subscriptionId, this.resourceGroup, this.name);}
        }
        public string createdTimeFormatted { get { return LogHelper.GetCultureDateTimeFormat(settingsModel.CultureInfo, this.createdTime); } }
        public string changedTimeFormatted { get { return LogHelper.GetCultureDateTimeFormat(settingsModel.CultureInfo, this.changedTime); } }
        public string lastRunStartTimeFormatted { get {  return (this.lastRun != null)? LogHelper.GetCultureDateTimeFormat(settingsModel.CultureInfo, (this.lastRun?.startTime).Value): ""; } }
        /// <summary>
        /// The constructor picked lastRun for having an endTime, so this Value read rests on that
        /// filter.
        /// </summary>
        public string lastRunEndTimeFormatted { get { return (this.lastRun != null) ? LogHelper.GetCultureDateTimeFormat(settingsModel.CultureInfo, (this.lastRun?.endTime).Value) : ""; } }
    }
}
