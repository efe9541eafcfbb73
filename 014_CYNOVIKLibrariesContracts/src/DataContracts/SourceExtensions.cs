using System;
using System.Runtime.Serialization;

namespace CYNOVIK.Libraries.Contracts.DataContracts
{
    /// <summary>
    /// What an agent offers beyond its resources; agents combine the flags, e.g. Metrics | Events.
    /// </summary>
    [Flags]
    [DataContract]
    public enum SourceExtensions
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Metrics = 1,
        [EnumMember]
        Events = 2,
        [EnumMember]
        Categories = 4,
        [EnumMember]
        Applications = 8,
        [EnumMember]
        License = 16
    }
}
