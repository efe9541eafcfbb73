/*
 * Notification levels, each on its own bit from Ok 0 up to Critical 8, the same values as the
 * matching levels of PartStatusCode.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum UserNotificationStatus
    {
        Ok = 0x00000000,
        Information = 0x00000001,
        Warning = 0x00000002,
        Error = 0x00000004,
        Critical = 0x00000008
    }
}
