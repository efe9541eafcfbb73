/*
 * The root settings object: environment, debug flag, version, culture, applications, SQL
 * connections and Azure databases, with validation of the connections.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SettingsModel
    {
        /// <summary>
        /// Applications and Connections start empty, but AzureSqlDatabases stays null until it is
        /// set.
        /// </summary>
        public SettingsModel()
        {
            this.Applications = new List<Application>();
            this.Connections = new List<Connection>();
        }

        public string Environment { get; set; }
        public bool Debug { get; set; }

        public string Version { get; set; }

        public string CultureInfo { get; set; }

        public List<Application> Applications { get; set; }
        public List<Connection> Connections { get; set; }
        public List<AzureSqlDatabase> AzureSqlDatabases { get; set; }

        /// <summary>
        /// A null list or any null entry fails. Otherwise each connection is validated in order,
        /// and the first failure comes back with " on server " and the connection's name appended,
        /// e.g. "Invalid job on server SQL01". An empty list passes, and Azure databases are not
        /// validated.
        /// </summary>
        public ValidationResponse IsValid()
        {
            if (Connections == null)
            {
                return new ValidationResponse { Successful = false, Information = "Invalid connections" };
            }

            foreach (var connection in Connections)
            {
                if (connection == null)
                {
                    return new ValidationResponse { Successful = false, Information = "Invalid connection" };
                }

                var response = connection.IsValid();
                if (!response.Successful)
                {
                    response.Information += " on server " + connection.Name;
                    return response;
                }
            }

            return new ValidationResponse { Successful = true, Information = string.Empty };
        }
    }
}
