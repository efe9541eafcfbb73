// Stand-in for Microsoft.BizTalk.PipelineOM.PipelineManager (BizTalk Server, not served by any registry);
// the BizTalk agent only names the type to find its assembly's version.
namespace Microsoft.BizTalk.PipelineOM
{
    public class PipelineManager
    {
    }
}
