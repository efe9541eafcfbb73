// Stand-in for Microsoft.BizTalk.Message.Interop.IBaseMessageContext (BizTalk Server, not served by any registry).
namespace Microsoft.BizTalk.Message.Interop
{
    public interface IBaseMessageContext
    {
        uint CountProperties { get; }

        object ReadAt(int index, out string strName, out string strNamespace);
    }
}
