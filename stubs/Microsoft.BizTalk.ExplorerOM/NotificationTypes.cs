// Stand-in for Microsoft.BizTalk.ExplorerOM.NotificationTypes (BizTalk Server's catalog object model, not served by any registry).
namespace Microsoft.BizTalk.ExplorerOM
{
    public enum NotificationTypes
    {
        None = 0,
        Transmitted = 1
    }
}
