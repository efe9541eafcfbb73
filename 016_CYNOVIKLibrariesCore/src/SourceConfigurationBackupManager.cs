/*
 * Stores and reads source configuration backups through a SourceConfigurationBackups context,
 * keeping the configuration bytes GZip-compressed in storage. Insert fills a missing hash from the
 * raw bytes, compresses, inserts, then decompresses the returned record; single reads are
 * decompressed too, while the light list is returned as the context gives it.
 */
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Utils;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace CYNOVIK.Libraries.Core
{
    public class SourceConfigurationBackupManager
    {
        #region Private fields

        private readonly SourceConfigurationBackups sourceConfiguraitonBackupsContext;

        #endregion Private fields

        #region Constructors
       
        public SourceConfigurationBackupManager(string connectionString, string domainUser)
        {
            sourceConfiguraitonBackupsContext = new SourceConfigurationBackups(connectionString, domainUser);
        }

        #endregion Constructors

        /// <summary>
        /// Insert the next backup
        /// </summary>
        public SourceConfigurationBackup Insert(SourceConfigurationBackup sourceConfigurationBackup, Guid correlationId)
        {
            // The hash is taken before compression so it describes the uncompressed configuration,
            // and an existing hash is kept. MD5 gives 16 bytes, which BitConverter writes as
            // uppercase hex pairs joined by dashes, so stripping the dashes leaves 32 characters.
            if (string.IsNullOrEmpty(sourceConfigurationBackup.Hash))
            {
                using (var md5 = MD5.Create())
                {
                    var computedHash = md5.ComputeHash(sourceConfigurationBackup.Configuration);
                    sourceConfigurationBackup.Hash = BitConverter.ToString(computedHash).Replace("-", "");
                }
            }
            // compress configuration (BLOB)
            sourceConfigurationBackup.Configuration = Compress(sourceConfigurationBackup.Configuration);
            
            // The passed object now holds compressed bytes; only the object returned by the
            // context is decompressed before being handed back.
            return DecompressConfiguration(sourceConfiguraitonBackupsContext.Insert(sourceConfigurationBackup, correlationId));
        }

        /// <summary>
        /// Get the source configuration backup by source configuration backup id
        /// </summary>
        public SourceConfigurationBackup GetBySourceConfigurationBackupId(int id)
        {
            return DecompressConfiguration(sourceConfiguraitonBackupsContext.SelectById(id));
        }

        /// <summary>
        /// Get the latest source configuration backups (light model).
        /// </summary>
        public List<SourceConfigurationBackup> GetAllLightLatest()
        {
            return sourceConfiguraitonBackupsContext.SelectAllLightLatest();
        }

        /// <summary>
        /// Compress configuration (BLOB)
        /// </summary>
        /// <param name="bytes"></param>
        static byte[] Compress(byte[] bytes)
        {
            // Null or empty arrays are returned as they are, so a backup with no configuration is
            // stored without GZip data.
            if (bytes != null && bytes.Length > 0)
            {
                return GZipCompressor.Compress(bytes);   
            }

            return bytes;
        }

        /// <summary>
        /// Decompress configuration (BLOB)
        /// </summary>
        /// <param name="customValues"></param>
        SourceConfigurationBackup DecompressConfiguration(SourceConfigurationBackup customValues)
        {
            // A null record, or one with a null or empty configuration, passes through unchanged.
            if (customValues != null && customValues.Configuration != null && customValues.Configuration.Length > 0)
            { 
                customValues.Configuration = GZipCompressor.Decompress(customValues.Configuration);
            }

            return customValues;
        }
    }
}
