// Stand-in for Microsoft.BizTalk.Message.Interop.IBaseMessagePart (BizTalk Server, not served by any registry).
using System.IO;

namespace Microsoft.BizTalk.Message.Interop
{
    public interface IBaseMessagePart
    {
        Stream Data { get; }
    }
}
