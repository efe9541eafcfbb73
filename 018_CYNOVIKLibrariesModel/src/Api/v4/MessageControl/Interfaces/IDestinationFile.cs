/*
 * A file destination adds only a path to the shared encoding and body.
 */
namespace CYNOVIK.Libraries.Model.Api.v4.MessageControl.Interfaces
{
    public interface IDestinationFile : IDestinationBase
    {
        string Path { get; set; }
    }
}
