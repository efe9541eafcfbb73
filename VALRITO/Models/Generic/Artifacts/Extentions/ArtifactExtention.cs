using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Core;

namespace VALRITO.Models.Generic.Artifacts.Extentions
{
    /// <summary>
    /// Reads and writes one artifact in the JSON list of artifacts a system parameter's value
    /// holds, through 018's ArtifactExtensions (match by exact Name; writing replaces the entry
    /// of that name and appends it).
    /// </summary>
    public static class ArtifactExtention
    {
        /// <summary>
        /// The artifact named artifactTypeName (an ArtifactTypes name); null when there is none.
        /// </summary>
        public static Artifact GetArtifactFromJsonString(this string json, string artifactTypeName)
        {
            return new SystemParameter { Value = json }.GetArtifact(artifactTypeName);
        }

        /// <summary>
        /// The JSON list with the artifact put in place of the one with its name.
        /// </summary>
        public static string SetArtifactToJsonString(this string json, Artifact artifact)
        {
            return new SystemParameter { Value = json }.SetArtifact(artifact).Value;
        }
    }
}
