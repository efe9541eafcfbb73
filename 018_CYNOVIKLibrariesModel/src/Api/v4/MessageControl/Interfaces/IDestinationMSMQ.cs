/*
 * An MSMQ destination adds a label, a destination name and a transactional switch to the shared
 * encoding and body.
 */
using CYNOVIK.Libraries.Model.Api.v4.MessageControl;

namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl.Interfaces
{
    public interface IDestinationMsmq : IDestinationBase
    {
        string Label { get; set; }
        string Destination { get; set; }
        bool Transactional { get; set; }
    }
}
