/*
 * Pairs a server name with a database name for the view models.
 */
namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class DatabaseConnection
    {
        public string Server { get; set; }

        public string Database { get; set; }
    }
}
