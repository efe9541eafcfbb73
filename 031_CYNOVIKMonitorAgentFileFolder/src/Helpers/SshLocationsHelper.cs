/*
 * Checks folders on SSH hosts over SFTP for files older than configured warning and error age
 * thresholds, and serves listings and downloads of those files. Process takes one group of
 * locations sharing a connection key, connects once, and turns each location into a Resource
 * status. GetFilesDetails and GetFile look up a single location with GetSshLocation and open their
 * own connection. All three gather files through GetFilesRecursive, so depth limit, symbolic link
 * handling and child folder exclusions apply the same way to status, listing and download.
 */
using VALRITO.Libraries.Common.Generic;
using log4net;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Models.Generic.Mustache.ViewModels;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FileFormat = VALRITO.Models.Generic.File.FileFormat;
using VALRITO.Models.Generic.File;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    internal class SshLocationsHelper
    {
        #region Variables

        static readonly ILog log = LogManager.GetLogger("SSH Location Helper");

        #endregion
        #region Internal static methods
        /// <summary>
        /// Builds one Resource per location in the group, in group order. A connection failure does
        /// not throw; it marks every location Unavailable with the same message. Each resource is
        /// added to the list before its status is filled. The outer empty catch therefore returns
        /// every location handled up to any exception it swallows.
        /// </summary>
        internal static List<Resource> Process(IGrouping<SshConnectionGroup, SshLocationConfiguration> sshConnectionGroup)
        {
            List<Resource> resources = new List<Resource>();
            SftpClient sftpClient = null;
            string connectionError = null;

            try
            {
                // Host, port and credentials come from the group key, so all locations in the
                // group share this one session.
                sftpClient = new SftpClient(sshConnectionGroup.Key.Host, sshConnectionGroup.Key.Port, sshConnectionGroup.Key.Username, sshConnectionGroup.Key.Password);
                sftpClient.Connect();
            }
            catch (Exception e)
            {
                sftpClient = null;
                connectionError = string.Format("Could not connect to host: {0}:{1}", sshConnectionGroup.Key.Host, sshConnectionGroup.Key.Port);
                log.Error(connectionError, e);
                // The logged text leaves out the exception message, while the copy stored on each
                // resource includes it.
                connectionError = string.Format("{0}, Error:{1}", connectionError, e.Message);
            }

            try
            {
                foreach (SshLocationConfiguration sshLocation in sshConnectionGroup)
                {
                    Resource resource = new Resource
                    {
                        Name = sshLocation.Name,
                        Description = sshLocation.Description,
                        ApplicationId = sshLocation.ApplicationId,
                        CategoryId = FileFolderCategories.SSHLocation
                    };
                    resources.Add(resource);

                    // A dashed separator is added only when a configured description exists, so
                    // the threshold details never start with a blank separator.
                    if (!string.IsNullOrEmpty(resource.Description)) resource.Description += "\r\n--------------\r\n";
                    resource.Description += string.Format("Folder: '{0}'\r\nFilter: '{1}'\r\nWarning time span: {2:c} (d.hh:mm:ss)\r\nError time span: {3:c} (d.hh:mm:ss)",
                                                                sshLocation.Folder,
                                                                sshLocation.Filter,
                                                                sshLocation.WarningTimeSpan,
                                                                sshLocation.ErrorTimeSpan);

                    // A null client is the marker for the failed connect above, which set it back
                    // to null in its catch.
                    if (sftpClient == null)
                    {
                        resource.StatusCode = ResourceStatusCode.Unavailable;
                        resource.LogText = connectionError;
                    }
                    else
                    {
                        ResourceStatusCode resourceStatusCode;
                        try
                        {
                            List<SftpFile> files = GetFilesRecursive(sftpClient, sshLocation, sshLocation.Folder, 0);

                            // Turns the threshold strings into cutoff times; for example,
                            // ErrorTimeSpan "1.02:00:00" parses to 1 day 2 hours, giving a cutoff
                            // of now minus 26 hours.
                            DateTime errorTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(sshLocation.ErrorTimeSpan));
                            DateTime warningTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(sshLocation.WarningTimeSpan));
                            int error = 0;
                            int warning = 0;

                            foreach (SftpFile file in files)
                            {
                                // The error check runs before the warning check. A file past both
                                // cutoffs counts as an error only.
                                if (LocalLocationsHelper.IsFileOld(file.LastWriteTime, errorTimeSpan))
                                {
                                    // An ignored file skips to the next file here, so it is never
                                    // counted as a warning either.
                                    if (FilterHelper.IgnoreFile(sshLocation, file.Name, file.Length)) continue;

                                    error++;
                                    // One non-ignored file past the error cutoff settles Critical,
                                    // so the scan stops there and later files are not counted.
                                    break;
                                }

                                if (LocalLocationsHelper.IsFileOld(file.LastWriteTime, warningTimeSpan))
                                {
                                    if (FilterHelper.IgnoreFile(sshLocation, file.Name, file.Length)) continue;
                                    warning++;
                                }
                            }

                            if (error > 0)
                            {
                                resourceStatusCode = ResourceStatusCode.Critical;
                                resource.LogText = string.Format("Found file(s) that have been in the specified folder for longer than the error threshold time span {0}", TimeSpans.ToReadableString(TimeSpan.Parse(sshLocation.ErrorTimeSpan)));
                            }
                            else if (warning > 0)
                            {
                                resourceStatusCode = ResourceStatusCode.Warning;
                                resource.LogText = string.Format("Found file(s) that have been in the specified folder for longer than the warning threshold time span {0}", TimeSpans.ToReadableString(TimeSpan.Parse(sshLocation.WarningTimeSpan)));
                            }
                            else
                            {
                                resourceStatusCode = ResourceStatusCode.Ok;
                                resource.LogText = string.Empty;
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("Problem to list files", e);

                            resourceStatusCode = ResourceStatusCode.Unavailable;
                            resource.LogText = string.Format("Problem to list files: {0}", e.Message);
                        }

                        // Set once after the try/catch, so a listing failure still gets its
                        // Unavailable status.
                        resource.StatusCode = resourceStatusCode;
                    }
                }

                // Reached only after all locations are handled; an exception swallowed by the
                // outer catch skips this disconnect.
                if (sftpClient != null) sftpClient.Disconnect();
            }
            catch { }

            return resources;
        }

        #region Get files

        /// <summary>
        /// Collects regular files under location, descending into child folders only when
        /// IncludeChildFolders is set. The root call passes depth 0, and a call at depth 10 returns
        /// an empty list, so directories up to nine levels below the root are listed.
        /// </summary>
        static List<SftpFile> GetFilesRecursive(SftpClient sftpClient, SshLocationConfiguration sshLocation, string location, int depth)
        {
            log.Debug(string.Format("List location: {0}", location));

            List<SftpFile> files = new List<SftpFile>();
            if (depth < 10)
            {
                // The "." and ".." entries are dropped so the folder pass below cannot recurse
                // into itself or its parent.
                List<SftpFile> listfiles = sftpClient.ListDirectory(location, ShowWindowsMessage).Where(f => f.Name != "." && f.Name != "..").ToList();
                files.AddRange(listfiles.Where(f => f.IsRegularFile && !f.IsSymbolicLink));

                List<SftpFile> folders = new List<SftpFile>();
                foreach (SftpFile file in listfiles.Where(f => f.IsSymbolicLink))
                {
                    // Symbolic links are fetched again by full path and classified by the
                    // attributes Get returns. The original link entry, not the fetched one, is
                    // what gets added as a file or folder.
                    SftpFile sftpfile = sftpClient.Get(file.FullName);
                    if (sftpfile.IsRegularFile && !sftpfile.IsSymbolicLink)
                                files.Add(file);
                            else if (sshLocation.IncludeChildFolders && sftpfile.IsDirectory && !sftpfile.IsRegularFile)
                        folders.Add(file);
                        }

                        if (sshLocation.IncludeChildFolders)
                        {
                            // Only real directories are added here; linked directories were
                            // already queued by the loop above.
                            folders.AddRange(listfiles.Where(f => f.IsDirectory && !f.IsRegularFile));
                    foreach (SftpFile folder in folders)
                    {
                        // Excluded folders are matched against the folder's full path, and a match
                        // skips that folder's whole subtree.
                        if (sshLocation.ExcludeChildFolders.Any(exc => Strings.Compare(exc.Name, folder.FullName, true)))
                            continue;
                        files.AddRange(GetFilesRecursive(sftpClient, sshLocation, folder.FullName, depth + 1));
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Passed to ListDirectory as its listing callback and does nothing with the count it
        /// receives.
        /// </summary>
        static void ShowWindowsMessage(int message)
        {

        }

        #endregion

        #endregion

        #region Internal generic methods

        /// <summary>
        /// Lists the non-ignored files of one location, each with its own status and age past a
        /// threshold. Sorting is oldest first by last write time, and only the requested page is
        /// returned. Page is 1-based: with 20 items per page, page 3 skips 40 rows and takes 20.
        /// </summary>
        internal static SSHFilesDetailsViewModel GetFilesDetails(SettingsModel settingsModel, string resourceName, int applicationId, int numberOfItems, int page, FileOrder fileOrder)
        {
            SshLocationConfiguration sshLocation = GetSshLocation(settingsModel, resourceName, applicationId);

            //Compose files details
            SSHFilesDetailsViewModel sshFilesDetailsViewModel = new SSHFilesDetailsViewModel
            {
                Name = sshLocation.Name,
                Sort = fileOrder,
                ErrorTimeSpan = TimeSpans.ToReadableString(TimeSpan.Parse(sshLocation.ErrorTimeSpan)),
                WarningTimeSpan = TimeSpans.ToReadableString(TimeSpan.Parse(sshLocation.WarningTimeSpan))
            };

            SftpClient sftpClient = new SftpClient(sshLocation.Host, sshLocation.Port, sshLocation.Username, sshLocation.Password);
            sftpClient.Connect();
            List<SftpFile> files = GetFilesRecursive(sftpClient, sshLocation, sshLocation.Folder, 0);
            sftpClient.Disconnect();
            // Starts at the full count and is decremented for each ignored file, so the pagination
            // total matches the rows actually added.
            int count = files.Count;

            DateTime errorTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(sshLocation.ErrorTimeSpan));
            DateTime warningTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(sshLocation.WarningTimeSpan));

            // A single now is used for every file's age so rows in one listing are measured from
            // the same instant.
            DateTime now = DateTime.Now;

            foreach (SftpFile file in files)
            {
                if (FilterHelper.IgnoreFile(sshLocation, file.Name, file.Length))
                {
                    count--;
                    continue;
                }

                ResourceStatusCode resourceStatusCode = ResourceStatusCode.Ok;
                string overtime = string.Empty;
                // Critical takes priority over Warning, mirroring Process. Overtime is filled only
                // for files past a cutoff and stays empty for Ok rows.
                if (LocalLocationsHelper.IsFileOld(file.LastWriteTime, errorTimeSpan))
                {
                    resourceStatusCode = ResourceStatusCode.Critical;
                    overtime = TimeSpans.ToReadableString(now.Subtract(file.LastWriteTime).Floor());
                }
                else if (LocalLocationsHelper.IsFileOld(file.LastWriteTime, warningTimeSpan))
                {
                    resourceStatusCode = ResourceStatusCode.Warning;
                    overtime = TimeSpans.ToReadableString(now.Subtract(file.LastWriteTime).Floor());
                }

                sshFilesDetailsViewModel.Files.Add(new FileRowViewModel
                {
                    Name = file.Name,
                    StatusCode = resourceStatusCode,
                    FullPath = file.FullName,
                    Time = file.LastWriteTime.ToFormatedDateTime(settingsModel.CultureInfo),
                    DateTime = file.LastWriteTime,
                    Size = SourceHelper.ConvertBytesToHigher(file.Length),
                    Overtime = overtime
                });
            }

            // Sorting happens after all rows are built, so paging slices the whole sorted set
            // rather than the listing order.
            sshFilesDetailsViewModel.Files = sshFilesDetailsViewModel.Files.OrderBy(f => f.DateTime)
                                       .Skip(numberOfItems * (page - 1))
                                       .Take(numberOfItems)
                                       .ToList();

            // Paging
            sshFilesDetailsViewModel.Pagination = new PaginationViewModel(count, page, numberOfItems);
            sshFilesDetailsViewModel.Pagination.GeneratePages();

            return sshFilesDetailsViewModel;
        }

        /// <summary>
        /// Exact, case-sensitive name match. An applicationId of zero or less selects the location
        /// with ApplicationId 0, and FirstOrDefault returns null when nothing matches.
        /// </summary>
        internal static SshLocationConfiguration GetSshLocation(SettingsModel settingsModel, string resourceName, int applicationId)
        {
            SshLocationConfiguration sshLocation;

            if (applicationId <= 0)
                sshLocation = settingsModel.SSHLocations.FirstOrDefault(l => l.Name == resourceName && l.ApplicationId == 0);
            else
                sshLocation = settingsModel.SSHLocations.FirstOrDefault(l => l.Name == resourceName && l.ApplicationId == applicationId);

            return sshLocation;
        }

        /// <summary>
        /// Returns one file's content gzip-compressed in memory. The identifier must be a full path
        /// among the files GetFilesRecursive reaches from the configured folder. Paths outside it,
        /// below the depth limit or in excluded folders are rejected with FileNotFoundException
        /// before any read.
        /// </summary>
        internal static Transfer GetFile(SettingsModel settingsModel, string resourceName, int applicationId, string identifier)
        {
            SshLocationConfiguration sshLocation = GetSshLocation(settingsModel, resourceName, applicationId);

            Transfer transfer = new Transfer();

            transfer.ContentType = "application/octet-stream";
            transfer.Format = FileFormat.gz;

            SftpClient sftpClient = new SftpClient(sshLocation.Host, sshLocation.Port, sshLocation.Username, sshLocation.Password);
            sftpClient.Connect();

            if (!GetFilesRecursive(sftpClient, sshLocation, sshLocation.Folder, 0).Any(f => f.FullName == identifier))
            {
                // Disconnects before throwing, since no later step on this path would.
                sftpClient.Disconnect();
                throw new FileNotFoundException(string.Format("File not found in location '{0}': {1}", sshLocation.Name, identifier));
            }

            SftpFile file = sftpClient.Get(identifier);

            transfer.Name = file.Name;

            using (MemoryStream ms = new MemoryStream())
            {
                byte[] result;

                // Disposing the GZipStream at the end of this block writes its final compressed
                // data. That is why ToArray is read only afterwards. MemoryStream.ToArray still
                // works after the gzip stream has closed it.
                using (var zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    System.IO.Stream stream = sftpClient.OpenRead(identifier);
                    try
                    {
                        CopyTo(stream, zip);
                    }
                    finally
                    {
                        stream.Close();
                    }
                }

                result = ms.ToArray();

                // Size is the compressed length, not the remote file's length.
                transfer.Size = result.LongLength;
                transfer.Content = result;
            }

            sftpClient.Disconnect();

            return transfer;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. Each Write uses the returned count,
        /// because a read can fill only part of the buffer.
        /// </summary>
        private static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        #endregion
    }
}
