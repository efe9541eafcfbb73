/*
 * Carries the agent details and connection list that the helper renders into both README files.
 */
using System.Collections.Generic;
using VALRITO.Models.Generic.Artifacts;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.MonitorAgents.Models
{
    public class SourceInformationModel
    {
        public string AgentType { get; set; }
        public string MachineName { get; set; }
        public string LastStarted { get; set; }
        public string Folder { get; set; }
        public string Environment { get; set; }
        public bool DebugFlag { get; set; }
        public string Version { get; set; }
        public List<SourceInformationConnection> Connections { get; set; }

        public SourceInformationModel()
        {
            // Starts with an empty list so GenerateModel can add connections without a null check;
            // a model left with none renders no connection sections.
            Connections = new List<SourceInformationConnection>();
        }
    }
}
