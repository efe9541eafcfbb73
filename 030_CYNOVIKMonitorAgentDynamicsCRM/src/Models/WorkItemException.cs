using System;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Models
{
    /// <summary>
    /// The last failure of one collection step of a CRM instance, and when it happened.
    /// </summary>
    public class WorkItemException
    {
        public WorkItemException(Exception exception)
        {
            Exception = exception;
            UtcDateTime = DateTime.UtcNow;
        }

        public Exception Exception { get; set; }
        public DateTime UtcDateTime { get; set; }
    }
}
