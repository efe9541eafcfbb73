using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// One monitored item of an agent's source with its current status and log text.
    /// </summary>
    [DataContract]
    public class Resource
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public int ApplicationId { get; set; }

        [DataMember]
        public int CategoryId { get; set; }

        [DataMember]
        public ResourceStatusCode StatusCode { get; set; }

        [DataMember]
        public string LogText { get; set; }

        /// <summary>
        /// The result code of the monitored item where it has one, e.g. a task's last exit code.
        /// </summary>
        [DataMember]
        public int? ErrorCode { get; set; }

        /// <summary>
        /// Its name, status and log text; the SQL agent puts this into LogText after a failure.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1}): {2}", Name, StatusCode, LogText);
        }
    }
}
