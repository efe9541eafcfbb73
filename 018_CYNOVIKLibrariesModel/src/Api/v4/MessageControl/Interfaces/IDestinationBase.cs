/*
 * Base of the file, MSMQ and ActiveMQ destinations: the message encoding and the raw body bytes.
 */
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl.Interfaces
{
    public interface IDestinationBase
    {
        MessageEncoding MessageEncoding { get; set; }
        byte[] Body { get; set; }
    }
}
