using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Config.Types;
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// One of the log databases that events are written to, one per span of time.
    /// </summary>
    [Serializable]
    public class LogDatabase : ConfigCreatedChangedItem
    {
        #region Public Properties

        public int? LogDatabaseId { get; set; }

        /// <summary>
        /// The SQL Server instance and the database name of the log database.
        /// </summary>
        public string Server { get; set; }

        public string Database { get; set; }

        public string Description { get; set; }

        public bool IsRemoteServer { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// The span of log time the database holds; EndDate is DateTime.MinValue while it is the active one.
        /// </summary>
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        /// <summary>
        /// Extra properties, e.g. "Archive" = "true" for a database restored from an archive.
        /// </summary>
        public Dictionary<string, string> DatabaseProperties { get; set; }

        #endregion

        #region Public Methods

        public override int? GetItemId()
        {
            return LogDatabaseId;
        }

        public override ConfigItemTypes GetConfigItemType()
        {
            return ConfigItemTypes.LogDatabase;
        }

        /// <summary>
        /// For messages, e.g. 'IMLog_1' on 'sql01'.
        /// </summary>
        public string DatabaseOnServerToString()
        {
            return string.Format("'{0}' on '{1}'", Database, Server);
        }

        /// <summary>
        /// A connection to the log database with the service's own Windows account.
        /// </summary>
        public string GetConnectionString()
        {
            return string.Format("Server={0};Database={1};Trusted_Connection=True", Server, Database);
        }

        #endregion
    }
}
