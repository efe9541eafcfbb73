/*
 * Declares the settable properties of a WebJob, pairing its identity and resource placement with
 * subscription, tenant, host site name and run command.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.WebSites.WebJobs.Interfaces
{
    public interface IWebJob
    {
        string id { get; set; }
        string location { get; set; }
        string name { get; set; }
        string resourceGroup { get; set; }
        string run_command { get; set; }
        string subscriptionId { get; set; }
        string subscriptionName { get; set; }
        string tenantId { get; set; }
        string type { get; set; }
        string webSiteName { get; set; }
    }
}
