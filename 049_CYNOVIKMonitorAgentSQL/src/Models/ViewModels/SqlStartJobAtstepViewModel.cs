/*
 * Data for choosing which step to start a job at: the target, the job, its steps and the chosen
 * step number. The constructor does not create Steps, so it stays null until set.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlStartJobAtstepViewModel
    {
        public SqlStartJobAtstepViewModel()
        {

        }
        public DatabaseConnection DatabaseConnection { get; set; }

        public SpecificJob job { get; set; }

        public List<Step> Steps { get; set; }

        public int SelectedStep { get; set; }
    }
}
