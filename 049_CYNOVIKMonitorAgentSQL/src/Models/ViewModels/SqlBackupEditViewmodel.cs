/*
 * Data for a backup edit form: the database's backup settings, the application choices (empty at
 * start), the last backup time as text, and the target server and database.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlBackupEditViewmodel
    {
        public SqlBackupEditViewmodel()
        {
            this.Applications = new List<FormSelectValue>();
        }
        public SpecificBackup Backup { get; set; }
        public List<FormSelectValue> Applications { get; set; }
        public string LastBackupTaken { get; set; }

        public DatabaseConnection DatabaseConnection { get; set; }
    }
}
