/*
 * Bit flags choosing which repository types custom meta data applies to.
 */
using System;

namespace CYNOVIK.Libraries.Model.Config
{
    /// <summary>
    /// Each bit equals the RepositoryTypes value of the same name; for example Services | Systems
    /// gives 0x02 | 0x10 = 0x12.
    /// </summary>
    [Flags]
    public enum CustomMetaDataRepositoryTypes
    {
        None = 0x00000000,
        Integrations = 0x00000001,
        Services = 0x00000002,
        MessageTypes = 0x00000004,
        EndPoints = 0x00000008,
        Systems = 0x00000010,
        Contracts = 0x00000020,
        /// <summary>
        /// Singular spellings of the same bits.
        /// </summary>
        Integration = Integrations,
        Service = Services,
        MessageType = MessageTypes,
        EndPoint = EndPoints,
        System = Systems,
        Contract = Contracts,
        /// <summary>
        /// 0x3F is 0x01 through 0x20 ORed together, every bit above, so a new type needs its bit
        /// added here as well.
        /// </summary>
        All = 0x0000003F
    }
}
