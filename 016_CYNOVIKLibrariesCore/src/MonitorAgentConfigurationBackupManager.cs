/*
 * Stores and reads monitor agent configuration backups, keeping the configuration bytes
 * GZip-compressed in storage and decompressed in memory. Insert fills in a missing hash from the
 * raw bytes, compresses them and writes the record, then returns the stored record decompressed.
 * Lookups by id are decompressed the same way. The light "latest" list is returned exactly as
 * selected, without decompression.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Queries;
using CYNOVIK.Libraries.Model.Queries.Interfaces;
using CYNOVIK.Libraries.Utils;

namespace CYNOVIK.Libraries.Core
{
    public class MonitorAgentConfigurationBackupManager : QueriesBaseManager<MonitorAgentConfigurationBackup>
    {
        private readonly MonitorAgentConfigurationBackups databaseContext;
        
        public MonitorAgentConfigurationBackupManager(string databaseConnectionString, string currentUser)
            : base(databaseConnectionString, currentUser, new MonitorAgentConfigurationBackups(databaseConnectionString, currentUser))
        {
            // dynamicContext, inherited from the base class, is cast to
            // MonitorAgentConfigurationBackups so that the specific Select and Insert methods can
            // be called; the cast throws if it holds a different type.
            databaseContext = (MonitorAgentConfigurationBackups)(object)this.dynamicContext;
        }

        public List<MonitorAgentConfigurationBackup> Get(ItemSelect select, List<IQueryWhere> queryWhere,
            OrderedPagedResult limitResult)
        {
            return databaseContext.Select(select, queryWhere, limitResult);
        }

        public MonitorAgentConfigurationBackup Insert(MonitorAgentConfigurationBackup sourceConfigurationBackup, Guid correlationId)
        {
            // A hash supplied by the caller is kept. Otherwise the MD5 of the uncompressed bytes
            // is stored as 32 uppercase hex characters with the dashes removed. This step must
            // come before compression so the hash describes the raw configuration.
            if (string.IsNullOrEmpty(sourceConfigurationBackup.Hash))
            {
                using (var md5 = MD5.Create())
                {
                    var hash = md5.ComputeHash(sourceConfigurationBackup.Configuration);
                    sourceConfigurationBackup.Hash = BitConverter.ToString(hash).Replace("-", "");
                }
            }

            //Compress the configuration value
            sourceConfigurationBackup.Configuration = Compress(sourceConfigurationBackup.Configuration);

            return DecompressConfiguration(databaseContext.Insert(sourceConfigurationBackup, correlationId));
        }

        public MonitorAgentConfigurationBackup GetByMonitorAgentConfigurationBackupId(int id)
        {
            return DecompressConfiguration(databaseContext.SelectById(id));
        }

        public List<MonitorAgentConfigurationBackup> GetAllLightLatest()
        {
            return databaseContext.SelectAllLightLatest();
        }
        
        /// <summary>
        /// Null or empty arrays are returned unchanged. DecompressConfiguration skips them as well,
        /// so an empty configuration round-trips as empty.
        /// </summary>
        private static byte[] Compress(byte[] bytes)
        {
            if (bytes != null && bytes.Length > 0)
            {
                return GZipCompressor.Compress(bytes);
            }

            return bytes;
        }

        private MonitorAgentConfigurationBackup DecompressConfiguration(MonitorAgentConfigurationBackup customValues)
        {
            if (customValues != null && customValues.Configuration != null && customValues.Configuration.Length > 0)
            {
                customValues.Configuration = GZipCompressor.Decompress(customValues.Configuration);
            }

            return customValues;
        }
    }
}
