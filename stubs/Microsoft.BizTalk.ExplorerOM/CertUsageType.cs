// Stand-in for Microsoft.BizTalk.ExplorerOM.CertUsageType (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public enum CertUsageType
    {
        None = 0,
        Encryption = 1,
        Signature = 2
    }
}
