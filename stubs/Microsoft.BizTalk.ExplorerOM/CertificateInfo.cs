// Stand-in for Microsoft.BizTalk.ExplorerOM.CertificateInfo (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public class CertificateInfo
    {
        public string ShortName { get; set; }
        public string LongName { get; set; }
        public string ThumbPrint { get; set; }
        public CertUsageType UsageType { get; set; }
    }
}
