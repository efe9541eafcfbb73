/*
 * Describes a SQL Server connection's monitoring settings, adding job, backup, SSIS and size check
 * sections to the shared connection fields.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Settings.Interfaces;

namespace CYNOVIK.MonitorAgent.SQL.Models.Settings
{
    public class Connection : ConnectionBase
    {
        public Connection()
        {
        }

        public Job Job { get; set; }
        public Backup Backup { get; set; }
        public SSIS SSIS { get; set; }

        public SizeCheck SizeCheck { get; set; }

        /// <summary>
        /// A null Job or Backup fails at once; otherwise each section's own IsValid result is
        /// passed up unchanged. Job is checked before Backup, so when both are bad only the job
        /// message is reported. SSIS and SizeCheck are not checked here.
        /// </summary>
        public ValidationResponse IsValid()
        {
            if (Job == null)
            {
                return new ValidationResponse { Successful = false, Information = "Invalid job"};
            }

            var response = Job.IsValid();
            if (!response.Successful)
            {
                return response;
            }

            if (Backup == null)
            {
                return new ValidationResponse { Successful = false, Information = "Invalid backup" };
            }

            response = Backup.IsValid();
            if (!response.Successful)
            {
                return response;
            }

            return new ValidationResponse { Successful = true, Information = string.Empty };
        }
    }
}
