/*
 * Turns FTP/FTPS locations into monitored resources and serves their file lists and downloads.
 * Process takes one group of locations sharing host, port, login and modes, connects once, builds
 * a resource per location from a recursive listing and disconnects at the end. GetFilesDetails and
 * GetFile find a single location by name and application, open their own connection and dispose it
 * when done. All three list files through GetFilesRecursive, which bounds folder depth and applies
 * the child-folder include and exclude settings.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.File;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.FtpClient;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    /// <summary>
    /// Checks the FTP/FTPS locations the way SshLocationsHelper checks the SFTP ones: one
    /// connection per server and login, files by their modified time.
    /// </summary>
    internal class FtpLocationsHelper
    {
        static readonly ILog log = LogManager.GetLogger("FTP Location Helper");

        /// <summary>
        /// Returns one resource per location, in the group's order, even when the connection fails.
        /// </summary>
        internal static List<Resource> Process(IGrouping<FtpConnectionGroup, FtpLocationConfiguration> ftpConnectionGroup)
        {
            List<Resource> resources = new List<Resource>();
            FtpClient ftpClient = null;
            string connectionError = null;

            try
            {
                // A failed connection is not thrown out of Process: it is logged with the
                // exception, and the message text is kept for every location of the group.
                ftpClient = Connect(ftpConnectionGroup.Key.Host, ftpConnectionGroup.Key.Port, ftpConnectionGroup.Key.Username, ftpConnectionGroup.Key.Password, ftpConnectionGroup.Key.EncryptionMode, ftpConnectionGroup.Key.ConnectionMode);
            }
            catch (Exception e)
            {
                ftpClient = null;
                connectionError = string.Format("Could not connect to host: {0}:{1}", ftpConnectionGroup.Key.Host, ftpConnectionGroup.Key.Port);
                log.Error(connectionError, e);
                connectionError = string.Format("{0}, Error:{1}", connectionError, e.Message);
            }

            try
            {
                foreach (FtpLocationConfiguration ftpLocation in ftpConnectionGroup)
                {
                    Resource resource = LocalLocationsHelper.CreateResource(ftpLocation, FileFolderCategories.FTPLocation);
                    resources.Add(resource);

                    // Without a connection each location is marked Unavailable with the connection
                    // error, and no listing is tried.
                    if (ftpClient == null)
                    {
                        resource.StatusCode = ResourceStatusCode.Unavailable;
                        resource.LogText = connectionError;
                        continue;
                    }

                    // A listing failure marks only this location Unavailable; the next locations
                    // still use the same connection.
                    try
                    {
                        LocalLocationsHelper.SetStatus(resource, ftpLocation, GetFilesRecursive(ftpClient, ftpLocation, ftpLocation.Folder, 0));
                    }
                    catch (Exception e)
                    {
                        log.Error("Problem to list files", e);

                        resource.StatusCode = ResourceStatusCode.Unavailable;
                        resource.LogText = string.Format("Problem to list files: {0}", e.Message);
                    }
                }
            }
            finally
            {
                // The finally closes the connection even when building a resource throws;
                // Disconnect is skipped when Connect failed and ftpClient stayed null.
                if (ftpClient != null) ftpClient.Disconnect();
            }

            return resources;
        }

        /// <summary>
        /// An unknown name or application gives a null location, and reading its Host in Connect
        /// then throws NullReferenceException. The connection lives only for this call.
        /// </summary>
        internal static SSHFilesDetailsViewModel GetFilesDetails(SettingsModel settingsModel, string resourceName, int applicationId, int numberOfItems, int page, FileOrder fileOrder)
        {
            FtpLocationConfiguration ftpLocation = GetFtpLocation(settingsModel, resourceName, applicationId);

            using (FtpClient ftpClient = Connect(ftpLocation))
            {
                return LocalLocationsHelper.CreateFilesDetails(settingsModel, ftpLocation, GetFilesRecursive(ftpClient, ftpLocation, ftpLocation.Folder, 0), numberOfItems, page, fileOrder);
            }
        }

        /// <summary>
        /// An applicationId of zero or less, e.g. -1, selects a location stored with ApplicationId
        /// 0; any other id must match exactly. Names compare case-sensitively and the first match
        /// wins.
        /// </summary>
        internal static FtpLocationConfiguration GetFtpLocation(SettingsModel settingsModel, string resourceName, int applicationId)
        {
            if (applicationId <= 0)
                return settingsModel.FTPLocations.FirstOrDefault(l => l.Name == resourceName && l.ApplicationId == 0);

            return settingsModel.FTPLocations.FirstOrDefault(l => l.Name == resourceName && l.ApplicationId == applicationId);
        }

        internal static Transfer GetFile(SettingsModel settingsModel, string resourceName, int applicationId, string identifier)
        {
            FtpLocationConfiguration ftpLocation = GetFtpLocation(settingsModel, resourceName, applicationId);

            using (FtpClient ftpClient = Connect(ftpLocation))
            {
                // A download is allowed only for a path that the configured listing reaches.
                FoundFile file = GetFilesRecursive(ftpClient, ftpLocation, ftpLocation.Folder, 0).FirstOrDefault(f => f.FullName == identifier);
                if (file == null)
                {
                    throw new FileNotFoundException(string.Format("File not found in location '{0}': {1}", ftpLocation.Name, identifier));
                }

                // The stream is disposed as soon as CreateTransfer returns, and the connection
                // right after it.
                using (Stream stream = ftpClient.OpenRead(identifier))
                {
                    return LocalLocationsHelper.CreateTransfer(file.Name, stream);
                }
            }
        }

        private static FtpClient Connect(FtpLocationConfiguration ftpLocation)
        {
            return Connect(ftpLocation.Host, ftpLocation.Port, ftpLocation.Username, ftpLocation.Password, ftpLocation.EncryptionMode, ftpLocation.ConnectionMode);
        }

        private static FtpClient Connect(string host, int port, string username, string password, FtpEncryptionMode encryptionMode, FtpDataConnectionType connectionMode)
        {
            FtpClient ftpClient = new FtpClient();
            ftpClient.Host = host;
            ftpClient.Port = port;
            ftpClient.Credentials = new NetworkCredential(username, password);
            ftpClient.EncryptionMode = encryptionMode;
            ftpClient.DataConnectionType = connectionMode;
            // The client is returned already connected, and a failed Connect throws to the caller.
            ftpClient.Connect();
            return ftpClient;
        }

        /// <summary>
        /// Files of the folder, and of its child folders (ten levels at most) when the location
        /// includes them and does not exclude the child.
        /// </summary>
        private static List<FoundFile> GetFilesRecursive(FtpClient ftpClient, FtpLocationConfiguration ftpLocation, string location, int depth)
        {
            List<FoundFile> files = new List<FoundFile>();
            // Depth is 0 at the configured folder, so the folder and nine levels below it are
            // listed; a call at depth 10 returns an empty list.
            if (depth >= 10) return files;

            FtpListItem[] items = ftpClient.GetListing(location);

            // Only entries of type File are returned, with the listing's modified time; links and
            // other entry types are neither returned nor followed.
            files.AddRange(items.Where(i => i.Type == FtpFileSystemObjectType.File)
                                .Select(i => new FoundFile { Name = i.Name, FullName = i.FullName, Length = i.Size, DateTime = i.Modified }));

            if (ftpLocation.IncludeChildFolders)
            {
                foreach (FtpListItem folder in items.Where(i => i.Type == FtpFileSystemObjectType.Directory))
                {
                    // An exclusion's Name is compared with the child's full path as the listing
                    // reports it, not its short name, so exclusions must be written as full paths.
                    if (ftpLocation.ExcludeChildFolders != null && ftpLocation.ExcludeChildFolders.Any(exc => Strings.Compare(exc.Name, folder.FullName, true)))
                        continue;
                    // Files of child folders follow the folder's own files, depth first.
                    files.AddRange(GetFilesRecursive(ftpClient, ftpLocation, folder.FullName, depth + 1));
                }
            }

            return files;
        }
    }
}
