/*
 * Reads and writes Artifact entries inside a SystemParameter whose Value holds a JSON array of
 * artifacts.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace CYNOVIK.Libraries.Model.Core
{
    public static class ArtifactExtensions
    {
        public static Artifact GetArtifact(this SystemParameter systemParameter, string artifactTypeName)
        {
            List<Artifact> artifacts = JsonConvert.DeserializeObject<List<Artifact>>(systemParameter.Value);

            // Matching is exact and case-sensitive; the first match wins, and null is returned
            // when no name matches.
            return artifacts.Where(a => a.Name == artifactTypeName).FirstOrDefault();
        }

        public static SystemParameter SetArtifact(this SystemParameter systemParameter, Artifact artifact)
        {
            List<Artifact> artifacts = JsonConvert.DeserializeObject<List<Artifact>>(systemParameter.Value);
            // Every entry with the same name is dropped and the new one is appended, so for [A,
            // B], setting a new A gives [B, A]; the same SystemParameter is changed and returned.
            List<Artifact> newArtifacts = artifacts.Where(a => a.Name != artifact.Name).ToList();
            newArtifacts.Add(artifact);
            systemParameter.Value = JsonConvert.SerializeObject(newArtifacts);

            return systemParameter;
        }
    }
}
