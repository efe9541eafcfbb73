using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Log
{
    /// <summary>
    /// An entry of the audit log: an operation, how it went and how long it took.
    /// </summary>
    [Serializable]
    public class LogAudit
    {
        #region Public Properties

        public Guid? LogAuditId { get; set; }

        public string Operation { get; set; }

        public LogAuditLevel Level { get; set; }

        public LogAuditStatus Status { get; set; }

        /// <summary>
        /// LogAuditLevel and LogAuditStatus are the names callers use for Level and Status.
        /// </summary>
        [JsonIgnore]
        public LogAuditLevel LogAuditLevel
        {
            get { return Level; }
            set { Level = value; }
        }

        [JsonIgnore]
        public LogAuditStatus LogAuditStatus
        {
            get { return Status; }
            set { Status = value; }
        }

        public Guid CorrelationId { get; set; }

        public string Source { get; set; }

        public string Function { get; set; }

        public string RequestSource { get; set; }

        /// <summary>
        /// Milliseconds the operation took.
        /// </summary>
        public double Duration { get; set; }

        public string CreatedBy { get; set; }

        public DateTimeOffset Created { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// One line describing the entry, used in error messages when it could not be stored.
        /// </summary>
        public override string ToString()
        {
            return string.Format("LogAudit(Level='{0}', Status='{1}', CorrelationId='{2}', Source='{3}', Function='{4}', RequestSource='{5}', Duration='{6}', Operation='{7}')", Level, Status, CorrelationId, Source, Function, RequestSource, Duration, Operation);
        }

        #endregion
    }
}
