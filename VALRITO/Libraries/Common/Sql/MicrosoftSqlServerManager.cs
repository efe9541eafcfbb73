/*
 * Runs availability-group work for one database on SQL Server. GetAvailabilityGroup queries
 * through the given connection and lists the group's replicas. Every other method opens a separate
 * connection to each replica it needs, reusing the same connection string with only the server and
 * database replaced. The backup method returns the path of the full backup, which the restore
 * method takes to find both files. Each Execute call opens and closes its own connection and runs
 * one statement.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using VALRITO.Models.Generic.Base.SQL.AvailabilityGroups;

namespace VALRITO.Libraries.Common.Sql
{
    /// <summary>
    /// Reads server-level facts from the SQL Server that a connection string points at.
    /// </summary>
    public class MicrosoftSqlServerManager
    {
        /// <summary>
        /// Gives one row per replica of the group whose database list includes the connection's
        /// current database. The LEFT JOIN keeps replicas that have no state row; their role
        /// becomes an empty string.
        /// </summary>
        private const string SelectAvailabilityGroup = @"
SELECT ag.name, ar.replica_server_name, ISNULL(ars.role_desc, ''), ar.seeding_mode_desc
FROM sys.availability_groups ag
JOIN sys.availability_databases_cluster adc ON adc.group_id = ag.group_id
JOIN sys.availability_replicas ar ON ar.group_id = ag.group_id
LEFT JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = ar.replica_id
WHERE adc.database_name = DB_NAME()
ORDER BY ag.name, ar.replica_server_name";

        /// <summary>
        /// The server, credentials and other settings here are the base for every replica
        /// connection.
        /// </summary>
        private readonly string connectionString;

        public MicrosoftSqlServerManager(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// The availability group that holds the connection's database, with its replicas, or
        /// null when the database is in none.
        /// </summary>
        public AvailabilityGroup GetAvailabilityGroup()
        {
            // Stays null when the query returns no rows.
            AvailabilityGroup availabilityGroup = null;
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(SelectAvailabilityGroup, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A database belongs to one group, so every row names the same group.
                        if (availabilityGroup == null)
                        {
                            availabilityGroup = new AvailabilityGroup { Name = reader.GetString(0) };
                        }

                        // Only the exact text AUTOMATIC gives Automatic seeding; any other seeding
                        // value is read as Manual.
                        availabilityGroup.Replicas.Add(new AvailabilityReplica { ServerName = reader.GetString(1), Role = reader.GetString(2), SeedingMode = reader.GetString(3) == "AUTOMATIC" ? SeedingMode.Automatic : SeedingMode.Manual });
                    }
                }
            }

            return availabilityGroup;
        }

        /// <summary>
        /// Takes a full backup of the database on the primary replica to the network share and
        /// returns the backup file's path.
        /// </summary>
        public string AvailabilityGroupBackupDatabaseOnPrimary(AvailabilityGroup availabilityGroup, string databaseName, string networkSharePath)
        {
            // The name is the database name, an underscore and the UTC time to the second, with a
            // .bak extension, so two backups of one database within the same second get the same
            // path.
            var filePath = Path.Combine(networkSharePath, databaseName + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak");
            // The path travels as the @file parameter. The database name cannot be a parameter, so
            // it is bracket-quoted instead.
            Execute(availabilityGroup.GetPrimaryReplica(), $"BACKUP DATABASE {Quote(databaseName)} TO DISK = @file", filePath);
            return filePath;
        }

        public void AvailabilityGroupAddDatabaseOnPrimary(AvailabilityGroup availabilityGroup, string databaseName)
        {
            Execute(availabilityGroup.GetPrimaryReplica(), $"ALTER AVAILABILITY GROUP {Quote(availabilityGroup.Name)} ADD DATABASE {Quote(databaseName)}", null);
        }

        /// <summary>
        /// Backs up the log on the primary beside the full backup, then restores both, without
        /// recovery, on every secondary replica that is seeded manually.
        /// </summary>
        public void AvailabilityGroupBackupRestoreDatabaseOnSecondary(AvailabilityGroup availabilityGroup, string databaseName, string networkSharePath, string filePath)
        {
            // The log backup sits beside the full backup with .trn in place of .bak. On each
            // replica the full backup is restored before the log, both WITH NORECOVERY, so the
            // database is left restoring. Replicas with automatic seeding are skipped.
            var logFilePath = Path.ChangeExtension(filePath, ".trn");
            Execute(availabilityGroup.GetPrimaryReplica(), $"BACKUP LOG {Quote(databaseName)} TO DISK = @file", logFilePath);
            foreach (var replica in availabilityGroup.GetSecondaryReplicas().FindAll(r => r.SeedingMode == SeedingMode.Manual))
            {
                Execute(replica, $"RESTORE DATABASE {Quote(databaseName)} FROM DISK = @file WITH NORECOVERY", filePath);
                Execute(replica, $"RESTORE LOG {Quote(databaseName)} FROM DISK = @file WITH NORECOVERY", logFilePath);
            }
        }

        public void AvailabilityGroupAddDatabaseOnSecondary(AvailabilityGroup availabilityGroup, string databaseName)
        {
            // Uses the same manual-seeding filter as the restore, so only replicas that received
            // the restored copy are joined.
            foreach (var replica in availabilityGroup.GetSecondaryReplicas().FindAll(r => r.SeedingMode == SeedingMode.Manual))
                Execute(replica, $"ALTER DATABASE {Quote(databaseName)} SET HADR AVAILABILITY GROUP = {Quote(availabilityGroup.Name)}", null);
        }

        /// <summary>
        /// Registers the data-tier application the primary holds for the database (msdb) on every
        /// secondary replica, so each replica knows the deployed package when it becomes primary.
        /// </summary>
        public void RegisterDacpacOnAllReplicas(AvailabilityGroup availabilityGroup, string databaseName)
        {
            string typeName, typeVersion, description;
            using (var connection = new SqlConnection(ReplicaConnectionString(availabilityGroup.GetPrimaryReplica())))
            using (var command = new SqlCommand("SELECT type_name, CONVERT(nvarchar(64), type_version), description FROM msdb.dbo.sysdac_instances WHERE instance_name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", databaseName);
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    // When msdb on the primary has no row for the database, no replica is changed.
                    if (!reader.Read()) return;
                    typeName = reader.GetString(0);
                    typeVersion = reader.GetString(1);
                    // A NULL description is passed on as an empty string.
                    description = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                }
            }

            foreach (var replica in availabilityGroup.GetSecondaryReplicas())
            {
                using (var connection = new SqlConnection(ReplicaConnectionString(replica)))
                using (var command = new SqlCommand("msdb.dbo.sp_sysdac_add_instance", connection) { CommandType = System.Data.CommandType.StoredProcedure })
                {
                    command.Parameters.AddWithValue("@type_name", typeName);
                    // The procedure's output instance id is not read afterwards.
                    command.Parameters.Add("@instance_id", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                    command.Parameters.AddWithValue("@instance_name", databaseName);
                    command.Parameters.AddWithValue("@type_version", typeVersion);
                    command.Parameters.AddWithValue("@description", description);
                    // The package body is registered as an empty byte array; only the type name,
                    // version and description are copied.
                    command.Parameters.AddWithValue("@type_stream", new byte[0]);
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        private string ReplicaConnectionString(AvailabilityReplica replica)
        {
            // The server becomes the replica's name and the database becomes master. For example,
            // with base server A and replica B, the statement runs on B in master, outside the
            // database being backed up or restored.
            return new SqlConnectionStringBuilder(connectionString) { DataSource = replica.ServerName, InitialCatalog = "master" }.ConnectionString;
        }

        private void Execute(AvailabilityReplica replica, string statement, string file)
        {
            using (var connection = new SqlConnection(ReplicaConnectionString(replica)))
            using (var command = new SqlCommand(statement, connection) { CommandTimeout = 0 })
            {
                if (file != null) command.Parameters.AddWithValue("@file", file);
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static string Quote(string name)
        {
            // A closing bracket inside the name is doubled, so a]b becomes [a]]b].
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
