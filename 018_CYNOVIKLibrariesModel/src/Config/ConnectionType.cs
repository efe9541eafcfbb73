/*
 * Connection kinds; Default is 0, which is also the value of an unset field.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum ConnectionType
    {
        Default = 0,

        ServiceBusRelay = 1
    }
}
