/*
 * Holds a monitor agent's connection settings, its liveness state and the resources, categories
 * and applications it reports. It reports itself as the Source kind, with SourceId as its id.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// The older name of a monitor agent: the service that reports resources, with its categories and
    /// applications. MonitorItem has no id mapping for it, so it returns its own.
    /// </summary>
    [Serializable]
    public class Source : MonitorItem
    {
        #region Public Properties

        public int? SourceId { get; set; }

        public string AgentType { get; set; }

        public string ServiceURL { get; set; }

        public bool AuthenticationEnabled { get; set; }

        public string AuthenticationKey { get; set; }

        /// <summary>
        /// Timeout and the two retry settings are nullable, so an unset value differs from zero,
        /// while PollingInterval is a plain int and reads 0 when unset.
        /// </summary>
        public int? Timeout { get; set; }

        public int? RetryCount { get; set; }

        public int? RetryInterval { get; set; }

        public int PollingInterval { get; set; }

        public string Server { get; set; }

        public string Environment { get; set; }

        public string Version { get; set; }

        public bool IsSupportingMetrics { get; set; }

        public bool IsSupportingDynamicValues { get; set; }

        public bool IsAlive { get; set; }

        /// <summary>
        /// A DateTime with no offset, unlike the DateTimeOffset times of the log types; nothing
        /// here keeps it in step with IsAlive.
        /// </summary>
        public DateTime LastPing { get; set; }

        public string LogText { get; set; }

        public IList<Resource> Resources { get; set; }

        public IList<Category> Categories { get; set; }

        public IList<Application> Applications { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.Source;
        }

        /// <summary>
        /// Returns SourceId unchanged, so the item id is null whenever SourceId is unset.
        /// </summary>
        public override int? GetItemId()
        {
            return SourceId;
        }

        #endregion
    }
}
