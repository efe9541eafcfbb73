/*
 * Repository kinds as single bits with the same values as CustomMetaDataRepositoryTypes; for
 * example System is 0x10.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum RepositoryTypes
    {
        Integration = 0x00000001,
        Service = 0x00000002,
        MessageType = 0x00000004,
        EndPoint = 0x00000008,
        System = 0x00000010,
        Contract = 0x00000020
    }
}
