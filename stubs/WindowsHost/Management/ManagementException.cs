// Stand-in for System.Management.ManagementException (WMI, Windows only).
namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
