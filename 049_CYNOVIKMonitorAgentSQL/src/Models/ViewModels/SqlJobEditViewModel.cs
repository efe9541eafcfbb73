/*
 * Data for a job edit form: the target, the job's settings and the application choices.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings;

using System.Collections.Generic;

namespace CYNOVIK.MonitorAgent.SQL.Models.ViewModels
{
    public class SqlJobEditViewModel
    {
        public SqlJobEditViewModel()
        {
            this.Applications = new List<FormSelectValue>();
        }

        public DatabaseConnection DatabaseConnection { get; set; }
        public SpecificJob Job { get; set; }

        public List<FormSelectValue> Applications { get; set; }

        /// <summary>
        /// Yields the HTML attribute text "checked" when the job's expected state is true, and an
        /// empty string otherwise. Job must be set first, because a null Job throws
        /// NullReferenceException.
        /// </summary>
        public string ExpectedStateAttributes
        {
            get
            {
                return Job.ExpectedState ? "checked" : "";
            }
        }
    }
}
