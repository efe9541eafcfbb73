/*
 * Serializable monitor agent, keyed by MonitorAgentId for WCF Data Services. It holds connection,
 * retry, ping and capability settings plus lists of applications, categories, resources and
 * configuration backups. It has no GetItemId override, so its id comes from the MonitorAgent
 * branch in MonitorItem.GetItemId, and its connection type is derived from the authentication
 * settings on each read.
 */
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.Services.Common;

namespace CYNOVIK.Libraries.Model.Config
{
    [Serializable]
    [DataServiceKey("MonitorAgentId")]
    public class MonitorAgent : MonitorItem
    {
        #region Public Properties

        public int? MonitorAgentId { get; set; }

        /// <summary>
        /// Read-only and recomputed on every get. It returns ServiceBusRelay only when
        /// authentication is enabled and the key contains the text AuthenticationKey in any letter
        /// case, and Default otherwise. For example, enabled with key "xAuthenticationKeyx" gives
        /// ServiceBusRelay, while enabled with a null key, or disabled with any key, gives Default.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get
            {
                if ((AuthenticationEnabled == true) && (AuthenticationKey != null) && (AuthenticationKey.IndexOf("AuthenticationKey", StringComparison.CurrentCultureIgnoreCase) >= 0))
                {
                    return ConnectionType.ServiceBusRelay;
                }
                else
                {
                    return ConnectionType.Default;
                }
            }
        }

        public bool AuthenticationEnabled { get; set; }

        public string AuthenticationKey { get; set; }

        public int? Timeout { get; set; }

        public int? RetryCount { get; set; }

        public int? RetryInterval { get; set; }

        public bool IsAlive { get; set; }

        public DateTime LastPing { get; set; }

        public string ServiceURL { get; set; }

        public int PollingInterval { get; set; }

        public string Server { get; set; }

        public string Environment { get; set; }

        public string Version { get; set; }

        public string AgentType { get; set; }

        public bool IsSupportingMetrics { get; set; }

        public bool IsSupportingDynamicValues{ get; set; }

        public string LogText { get; set; }

        #endregion

        #region Public Lists

        public List<Application> Applications { get; set; }

        public List<Category> Categories { get; set; }

        public List<Resource> Resources { get; set; }

        public List<MonitorAgentConfigurationBackup> ConfigurationBackups { get; set; }

        #endregion

        #region Public Methods

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.MonitorAgent;
        }

        #endregion
    }
}
