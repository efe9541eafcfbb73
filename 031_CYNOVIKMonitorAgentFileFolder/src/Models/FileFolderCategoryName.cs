namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
    /// <summary>
    /// 资源分类名
    /// </summary>
    public static class FileFolderCategoryName
    {
        /// <summary>
        /// NFS
        /// </summary>
        public const string NFSLocation = "NFS";

        /// <summary>
        /// SFTP/SSH
        /// </summary>
        public const string SSHLocation = "SFTP (SSH)";

        /// <summary>
        /// FTP/FTPS
        /// </summary>
        public const string FTPLocation = "FTP/FTPS";
    }
}
