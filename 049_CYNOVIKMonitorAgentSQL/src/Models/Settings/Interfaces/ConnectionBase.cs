/*
 * Holds the fields shared by monitored connections: name, application id, description, connection
 * string and custom SQL statements, which start as an empty list.
 */
using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces
{
    public abstract class ConnectionBase
    {

        public ConnectionBase()
        {
            this.SqlStatements = new List<SqlStatement>();
        }
        public string Name { get; set; }
        public int ApplicationId { get; set; }

        public string Description { get; set; }

        public string ConnectionString { get; set; }

        public List<SqlStatement> SqlStatements { get; set; }
    }

}
