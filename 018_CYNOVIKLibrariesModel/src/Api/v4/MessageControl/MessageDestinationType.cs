/*
 * Destination kinds; Unknown is -1, so the default value 0 already means File.
 */
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl
{
    public enum MessageDestinationType
    {
        Unknown = -1,

        File = 0,

        MSMQ = 1,

        ActiveMQ = 2

    }
}
