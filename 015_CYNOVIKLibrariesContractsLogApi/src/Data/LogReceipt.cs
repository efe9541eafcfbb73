/*
 * Holds the outcome returned for a logged event: its id, status and error text. LogStatus defaults
 * to Ok when unset.
 */
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.LogApi.Data
{
    [DataContract(Namespace = "http://schemas.logvendor.example/LogApi/2012/1")]
    public class LogReceipt
    {
        [DataMember]
        public string EventId { get; set; }

        [DataMember]
        public LogStatus LogStatus { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
