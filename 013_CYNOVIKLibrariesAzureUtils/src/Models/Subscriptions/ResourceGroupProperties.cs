/*
 * Holds only a resource group's provisioning state, kept as an unparsed string.
 */
namespace CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions
{
    public class ResourcegroupProperties
    {
        /// <summary>
        /// Succeeded
        /// </summary>
        public string provisioningState { get; set; }
    }
}
