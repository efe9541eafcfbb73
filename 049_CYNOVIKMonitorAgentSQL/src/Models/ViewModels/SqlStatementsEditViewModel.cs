/*
 * Data for a statement edit form: the target, the statement, and option lists for applications and
 * command types.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlStatementsEditViewModel
    {
        public DatabaseConnection DatabaseConnection { get; set; }

        public SqlStatementsEditViewModel()
        {
            this.Applications = new List<FormSelectValue>();
            // This CommandType is a list of select options; the statement's own CommandType value
            // is on SqlStatement.
            this.CommandType = new List<FormSelectValue>();
        }
        public SqlStatement Statement { get; set; }

        public List<FormSelectValue> Applications { get; set; }

        public List<FormSelectValue> CommandType { get; set; }
    }
}
