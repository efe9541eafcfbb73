using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// A group of resources in an agent's source; resources point at it through ApplicationId.
    /// </summary>
    [DataContract]
    public class Application
    {
        [DataMember]
        public int ApplicationId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
