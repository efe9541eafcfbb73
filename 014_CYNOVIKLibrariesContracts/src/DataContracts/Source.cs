using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// What an agent answers on GET source: where it runs and its applications, categories and
    /// resources. The lists start empty so agents can add to them at once.
    /// </summary>
    [DataContract]
    public class Source
    {
        public Source()
        {
            Applications = new List<Application>();
            Categories = new List<Category>();
            Resources = new List<Resource>();
        }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public string Environment { get; set; }

        [DataMember]
        public string AgentType { get; set; }

        [DataMember]
        public SourceExtensions Extensions { get; set; }

        [DataMember]
        public List<Application> Applications { get; set; }

        [DataMember]
        public List<Category> Categories { get; set; }

        [DataMember]
        public List<Resource> Resources { get; set; }
    }
}
