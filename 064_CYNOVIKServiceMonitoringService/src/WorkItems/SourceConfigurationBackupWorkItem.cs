using VALRITO.Libraries.Common.ProductSecurity;
using VALRITO.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Core;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Service.Contracts;
using CYNOVIK.Libraries.Utils.Helpers;
using CYNOVIK.Service.MonitoringService.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CYNOVIK.Service.MonitoringService.WorkItems
{
    /// <summary>
    /// Backup the source configurations, compare the latest backup and only store the backup if the configuration has been changed in any way.
    /// </summary>
    class SourceConfigurationBackupWorkItem : IMWorkItem
    {
        private IServiceSettings _setting;

        private readonly MonitorAgentManager monitorAgentManager;
        private readonly MonitorAgentConfigurationBackupManager monitorAgentConfigurationBackupManager;

        /// <summary>
        /// Source Configuration Worker Item
        /// </summary>
        /// <param name="interval"></param>
        /// <param name="currentUser"></param>
        /// <param name="settings"></param>
        internal SourceConfigurationBackupWorkItem(double interval, string currentUser, ref IServiceSettings settings) : base(interval, currentUser, ref settings)
        {
            WorkItemName = "SourceConfigurationBackupWorkItem";
            _setting = settings;

            monitorAgentManager = new MonitorAgentManager(settings.ConnectionString, currentUser);
            monitorAgentConfigurationBackupManager = new MonitorAgentConfigurationBackupManager(settings.ConnectionString, currentUser);
        }

        /// <summary>
        /// Stores a new configuration backup only when the agent's current configuration differs
        /// from its latest stored one.
        /// </summary>
        protected override void Run()
        {
            LogAuditHelper logAuditHelper = new LogAuditHelper("Monitoring Service", "Source Configuration Backup Worker");
            string message = string.Empty;
            try
            {
                logAuditHelper.StartTimer();

                // The licence is checked on each tick here rather than through IsSerialKeyValid;
                // parameter lookups that fail land in the outer catch.
                if (SerialKeyVerification.KeyIsValid(1, systemParameterManager.GetByKey(SystemParameterKeys.CustomerName).Value, systemParameterManager.GetByKey(SystemParameterKeys.ProductKey).Value))
                {
                    List<MonitorAgent> sources = monitorAgentManager.GetAllActive();
                    if (sources.Count > 0)
                    {
                        // get all latest backups as a list of items containing a size, date and the hash key
                        // this should be relativly lightweight since only lite information are transfered from the DB
                        List<MonitorAgentConfigurationBackup> latestBackups = monitorAgentConfigurationBackupManager.GetAllLightLatest();

                        foreach (MonitorAgent source in sources)
                        {
                            try
                            {
                                ServerData result;

                                // Service bus relay agents need their own request path; every
                                // other connection type uses the default request.
                                switch (source.ConnectionType)
                                {
                                    case ConnectionType.ServiceBusRelay:

                                        // Call Method ServiceBus ListenerType
                                        result = MonitorAgentConfigurationBackupHelper.RequestMethodServiceBusRelay(source);

                                        break;
                                    default:
                                        // by default call the Method in a standard and preconfigured way
                                        result = MonitorAgentConfigurationBackupHelper.RequestMethodDefault(source);
                                        break;
                                }

                                // we know configuration back up service, call to Monitoring Agent was OK and we have the configuration as a string
                                if (result.HttpStatusCode == System.Net.HttpStatusCode.OK && result.Result != null)
                                {
                                    MonitorAgentConfigurationBackup monitorAgentConfigurationBackup = null;
                                    // get the latest backup configuration for the source we are currently ...reviewing..
                                    monitorAgentConfigurationBackup = latestBackups.SingleOrDefault(obj => obj.MonitorAgent.MonitorAgentId.Value == source.MonitorAgentId.Value);

                                    // The hash is computed over the same UTF-8 bytes that are
                                    // stored, so later comparisons match byte for byte.
                                    byte[] configurationBackupBytes = GetBytes(result.Result);
                                    string hash = GetHash(configurationBackupBytes);

                                    // if no backup exists or if the hash dosen't match. Store the backup!
                                    if (monitorAgentConfigurationBackup == null || !hash.Equals(monitorAgentConfigurationBackup.Hash))
                                    {
                                        MonitorAgentConfigurationBackup monitorAgentConfigurationBackupNew = new MonitorAgentConfigurationBackup()
                                        {
                                            MonitorAgent = source,
                                            Configuration = configurationBackupBytes,
                                            Hash = hash,
                                            Size = configurationBackupBytes.Length
                                        };

                                        monitorAgentConfigurationBackupManager.Insert(monitorAgentConfigurationBackupNew, logAuditHelper.CorrelationId);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                string message2 = string.Format("Gallerel Monitoring Service: Failure occurred when backing up source configuration for Source: '{0}', SourceId: {1}", source.Name, source.MonitorAgentId);
                                LogWarning(message2, ex);
                                message = string.Format("Failure occurred when backing up source configuration for Source: '{0}', SourceId: {1}, Exception: '{2}'", source.Name, source.MonitorAgentId, ex.ToString());
                                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Warning));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message2 = string.Format("Gallerel Monitoring Service: Failure occurred when backing up source configurations");
                LogError(message2, ex);
                message = string.Format("Failure occurred when backing up source configurations, Exception: '{0}'", ex.ToString());
                auditManager.Save(logAuditHelper.CreateLog(message, LogAuditStatus.Failure, LogAuditLevel.Error));
            }
        }

        /// <summary>
        /// Convert a string to a bytearray using UTF8 encoding
        /// </summary>
        /// <param name="str">The string to convert</param>
        /// <returns>a byte array with the UTF8 encoded string</returns>
        private static byte[] GetBytes(string str)
        {
            return Encoding.UTF8.GetBytes(str);
        }

        /// <summary>
        /// calculate the md5 hash value for the byte array
        /// </summary>
        /// <param name="bytes">the byte array to calculate the hash for</param>
        /// <returns>the hash value as a string</returns>
        private static string GetHash(byte[] bytes)
        {
            string hash = null;
            using (MD5 md5 = MD5.Create())
            {
                // Gives a 32-character uppercase hex string, with the dashes from BitConverter
                // removed.
                hash = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
            }
            return hash;
        }
    }
}
