/*
 * Fixed, distinct category IDs for the SSH, FTP and NFS location kinds; CategoriesHelper stamps
 * them onto its built-in categories.
 */
namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    public static class FileFolderCategories
    {
        public static int SSHLocation
        {
            get
            {
                return 100001;
            }
        }
        public static int FTPLocation
        {
            get
            {
                return 100002;
            }
        }
        public static int NFSLocation
        {
            get
            {
                return 100003;
            }
        }
    }
}
