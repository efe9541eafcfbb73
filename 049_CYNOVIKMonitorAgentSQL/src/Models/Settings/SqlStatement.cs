/*
 * A custom SQL command to run, with its CommandType, display name, description and application id.
 */
using System.Data;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class SqlStatement
    {
        public int ApplicationId { get; set; }
        public string ExecuteCommand { get; set; }
        public CommandType CommandType { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
