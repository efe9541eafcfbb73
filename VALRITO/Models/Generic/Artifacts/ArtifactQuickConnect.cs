namespace VALRITO.Models.Generic.Artifacts
{
    /// <summary>
    /// Everything a client needs to connect to an artifact's API: its address, key and how often
    /// to poll it (in seconds).
    /// </summary>
    public class ArtifactQuickConnect
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Uri { get; set; }

        public string XApiKey { get; set; }

        public int? PollingInterval { get; set; }
    }
}
