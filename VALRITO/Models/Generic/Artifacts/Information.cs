using System.Collections.Generic;

namespace VALRITO.Models.Generic.Artifacts
{
    /// <summary>
    /// What a running artifact reports about itself: its kind, version, free-form properties
    /// (such as MachineName or InstallationPath) and any errors, keyed by a short title.
    /// </summary>
    public class Information
    {
        public ArtifactType Type { get; set; }

        public string Version { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public Dictionary<string, string> Errors { get; set; }
    }
}
