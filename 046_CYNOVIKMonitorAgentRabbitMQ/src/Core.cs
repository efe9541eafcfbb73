using System.Collections.Generic;
using CYNOVIK.Libraries.MonitorAgents;
using CYNOVIK.MonitorAgent.RabbitMQ.Models.Settings;
using VALRITO.Libraries.Service.Contracts;

namespace CYNOVIK.MonitorAgent.RabbitMQ
{
    /// <summary>
    /// The agent's worker. The brokers are read when the Source is asked for, so it runs no work
    /// items of its own; it upgrades the settings file to the latest version.
    /// </summary>
    public class Core : MonitorAgentWorkItemControllerServiceCore
    {
        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
        }

        /// <summary>
        /// Brings a settings model to the latest version ("1.0"), filling the lists a file
        /// written before they existed leaves empty.
        /// </summary>
        public static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            if (string.IsNullOrEmpty(settingsModel.Version))
            {
                settingsModel.Version = "1.0";
            }

            if (settingsModel.Brokers == null) settingsModel.Brokers = new List<QueueManager>();

            foreach (var broker in settingsModel.Brokers)
            {
                if (broker.QueueQuota == null) broker.QueueQuota = new QuotaTimeLimit();
                if (broker.FreeDisk == null) broker.FreeDisk = new FreeLimit();
                if (broker.FreeMemory == null) broker.FreeMemory = new FreeLimit();
                if (broker.SpecificQueues == null) broker.SpecificQueues = new List<SpecificQueue>();
                if (broker.SpecificFreeDisk == null) broker.SpecificFreeDisk = new List<SpecificFreeDisk>();
                if (broker.SpecificFreeMemory == null) broker.SpecificFreeMemory = new List<SpecificFreeMemory>();
                if (broker.ExcludeFilters == null) broker.ExcludeFilters = new List<ExcludeFilter>();
            }

            return settingsModel;
        }
    }
}
