/*
 * Describes a monitored connection with job, backup and size-check settings. Validation checks the
 * job first, then the backup, and returns the first failure it finds. SizeCheck plays no part in
 * IsValid.
 */
using CYNOVIK.MonitorAgent.SQL.Models.Interfaces;

namespace CYNOVIK.MonitorAgent.SQL.Models
{
    public class Connection : ConnectionBase
    {
        private Job _job;
        private Backup _backup;
        private SizeCheck _sizeCheck;
        public Connection()
        {
        }

        public Job Job
        {
            get { return _job; }
            set { _job = value; }
        }

        public Backup Backup
        {
            get { return _backup; }
            set { _backup = value; }
        }

        public SizeCheck SizeCheck
        {
            get { return _sizeCheck; }
            set { _sizeCheck = value; }
        }

        /// <summary>
        /// A null or failing Job returns before Backup is looked at, so the caller sees only one
        /// problem; a failing child's own response is passed through unchanged.
        /// </summary>
        public ValidationResponse IsValid()
        {
            if (Job == null)
                return new ValidationResponse
                    {
                        Successful = false,
                        Information = "Invalid job"
                    };
            var response = Job.IsValid();
            if (!response.Successful)
                return response;
            if (Backup == null)
                return new ValidationResponse
                {
                    Successful = false,
                    Information = "Invalid backup"
                };
            response = Backup.IsValid();
            if (!response.Successful)
                return response;

            // Success carries an empty Information string rather than null.
            return new ValidationResponse()
                {
                    Successful = true,
                    Information = string.Empty
                };
        }
    }
}
