using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// A kind of resource in an agent's source; resources point at it through CategoryId.
    /// </summary>
    [DataContract]
    public class Category
    {
        [DataMember]
        public int CategoryId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
