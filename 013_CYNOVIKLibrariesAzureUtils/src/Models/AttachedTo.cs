/*
 * Plain holder for the hosted service, deployment and role names of one attachment.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public class AttachedTo
    {
        public string HostedServiceName { get; set; }
        public string DeploymentName { get; set; }
        public string RoleName { get; set; }
    }
}
