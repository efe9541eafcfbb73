/*
 * Log status levels with None at 0 and then Information, Success, Warning and Error at 1 to 4 in
 * that order.
 */
namespace CYNOVIK.Libraries.Model.Config
{
    public enum LogStatusCodeType
    {
        None = 0,

        Information = 1,

        Success = 2,

        Warning = 3,

        Error = 4
    }
}
