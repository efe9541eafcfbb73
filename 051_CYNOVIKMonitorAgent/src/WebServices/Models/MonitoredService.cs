/*
 * Holds the in-memory model of one monitored web endpoint as filled by the settings reader,
 * together with its per-service error state. It also has a comparer that matches services by name
 * and address, plus small data holders for response tests, body files and headers. The constructor
 * creates the error, status list, header dictionary, impersonation and certificate objects, so
 * callers can add to them directly. ResponseTests and Resource start as null and must be assigned
 * by the code that fills the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using CYNOVIK.Libraries.Contracts.DataContracts;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class MonitoredService
    {
        public MonitoredService()
        {
            Error = new Error();
            ExpectedHTTPStatuses = new List<int>();
            Headers = new Dictionary<string, string>();
            Impersonation = new Impersonation();
            Certificate = new Certificate();
        }

        /// <summary>
        /// These attributes take effect only when the model goes through data-annotation
        /// validation; plain assignment does not enforce them.
        /// </summary>
        [Required]
        [StringLength(255)]
        public string Name { get; set; }
        public string Address { get; set; }
        public int PollingInterval { get; set; }
        public int Timeout { get; set; }
        public int ExpectedResponseTime { get; set; }
        public int WarnAfterNumberOfExceededExpectedResponseTimes { get; set; }
        public string RequestMethod { get; set; }
        public List<ResponseTest> ResponseTests { get; set; }
        public Resource Resource { get; set; }
        public Error Error { get; set; }
        public List<int> ExpectedHTTPStatuses { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public Impersonation Impersonation { get; set; }
        public string BodyFile { get; set; }
        public Certificate Certificate { get; set; }

        /// <summary>
        /// Marks the service as failed and replaces any earlier message, so only the last message
        /// remains. Nothing in this class sets HasError back to false.
        /// </summary>
        public void SetError(string message)
        {
            Error.HasError = true;
            Error.Message = message;
        }
    }
    public class Error
    {
        public Error()
        {
            HasError = false;
        }
        public Error(bool hasError)
        {
            HasError = hasError;
        }
        public bool HasError { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Two services are equal when both Name and Address match, ignoring case under the current
    /// culture. All other fields, such as headers or polling interval, are ignored.
    /// </summary>
    public class MonitoredServiceComparer : IEqualityComparer<MonitoredService>
    {
        public bool Equals(MonitoredService x, MonitoredService y)
        {
            // Check whether the compared objects reference the same data.
            if (Object.ReferenceEquals(x, y))
            {
                return true;
            }

            // Check whether any of the compared objects is null.
            if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
            {
                return false;
            }
            bool isEqual = string.Compare(x.Name, y.Name, true) == 0 && string.Compare(x.Address, y.Address, true) == 0;
            return isEqual;
        }

        /// <summary>
        /// A null Name or Address is hashed as the empty string. unchecked lets the
        /// multiply-and-add wrap on overflow instead of throwing.
        /// </summary>
        public int GetHashCode(MonitoredService obj)
        {
            // The hash ignores case in the same way as Equals, so services that compare equal
            // also hash equally.
            return unchecked(StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Name ?? string.Empty) * 31
                + StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.Address ?? string.Empty));
        }
    }

    public class ResponseTest
    {
        public ExpressionType ExpressionType { get; set; }
        public string Expression { get; set; }
        public string ExpectedResult { get; set; }
        public LogicalOperator LogicalOperator { get; set; }
    }

    public class WebServiceRequestBodyFile
    {
        public string Name { get; set; }
        public string Content { get; set; }
    }

    public class WebServiceHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
