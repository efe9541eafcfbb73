using System.Data.SqlClient;
using VALRITO.Models.Generic.Base.SQL.AvailabilityGroups;

namespace VALRITO.Libraries.Common.Sql
{
    /// <summary>
    /// Reads server-level facts from the SQL Server that a connection string points at.
    /// </summary>
    public class MicrosoftSqlServerManager
    {
        private const string SelectAvailabilityGroup = @"
SELECT ag.name, ar.replica_server_name, ISNULL(ars.role_desc, '')
FROM sys.availability_groups ag
JOIN sys.availability_databases_cluster adc ON adc.group_id = ag.group_id
JOIN sys.availability_replicas ar ON ar.group_id = ag.group_id
LEFT JOIN sys.dm_hadr_availability_replica_states ars ON ars.replica_id = ar.replica_id
WHERE adc.database_name = DB_NAME()
ORDER BY ag.name, ar.replica_server_name";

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

                        availabilityGroup.Replicas.Add(new AvailabilityReplica { ServerName = reader.GetString(1), Role = reader.GetString(2) });
                    }
                }
            }

            return availabilityGroup;
        }
    }
}
