/*
 * Settings models for ActiveMQ monitoring. Limit holds warning and error counts, and TimeLimit
 * adds matching warning and error time spans. ActiveMQOption inherits those thresholds and adds
 * connection and credential details, lists that narrow which queues are checked, and an enabled
 * flag. ExcludeName and SpecificQueue are the item types of those lists. All members are plain
 * settable properties, and none of the lists has an initializer, so each stays null until it is
 * assigned.
 */
using System.Collections.Generic;
using System.Web;
using CYNOVIK.MonitorAgent.MessageQueue.Helpers;
using CYNOVIK.MonitorAgent.MessageQueue.Models;

using System;
using System.ServiceModel;

using Newtonsoft.Json;

namespace CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings
{
    /// <summary>
    /// Count thresholds; WarningLimit and ErrorLimit are separate values and nothing here enforces
    /// any order between them.
    /// </summary>
    public class Limit
    {
        public int WarningLimit { get; set; }

        public int ErrorLimit { get; set; }
    }

    public class TimeLimit : Limit
    {
        public TimeSpan WarningTimeSpan { get; set; }

        public TimeSpan ErrorTimeSpan { get; set; }
    }

    /// <summary>
    /// A named queue with its own description, taking its thresholds from QuotaTimeLimit.
    /// </summary>
    public class SpecificQueue : QuotaTimeLimit
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    public class ExcludeName
    {
        public string Name { get; set; }
    }
}

namespace CYNOVIK.MonitorAgent.MessageQueue.ActiveMq.Models.Settings
{
    using CYNOVIK.MonitorAgent.MessageQueue.Base.Models.Settings;


    public partial class ActiveMQOption : TimeLimit
    {
        public string Name { get; set; }

        public bool UseAuthentication { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public string Description { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Entries name queues to leave out; this list is null unless assigned.
        /// </summary>
        public List<ExcludeName> ExcludedQueues { get; set; }

        public List<SpecificQueue> SpecificQueues { get; set; }

        public List<ExcludeFilter> ExcludeFilters { get; set; }

        public bool Enabled { get; set; }
    }
}
