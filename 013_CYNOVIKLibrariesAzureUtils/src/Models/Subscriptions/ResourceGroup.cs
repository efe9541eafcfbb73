namespace CYNOVIK.Libraries.Azure.Utils.Models.Subscriptions
{
    /// <summary>
    /// A resource group of a subscription.
    /// </summary>
    public class ResourceGroup
    {
        public string id { get; set; }
        public string name { get; set; }
        public string location { get; set; }
        public ResourcegroupProperties properties { get; set; }
    }
}
