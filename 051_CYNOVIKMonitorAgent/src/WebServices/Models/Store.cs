/*
 * Where a certificate is searched for in the certificate store: location, search kind and value.
 */
using System.Security.Cryptography.X509Certificates;

namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class Store
    {
        public StoreLocation Location { get; set; }
        public X509FindType FindType { get; set; }
        public string Value { get; set; }
    }
}
