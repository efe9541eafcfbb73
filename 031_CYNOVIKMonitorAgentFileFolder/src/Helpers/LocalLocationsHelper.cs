/*
 * Checks each enabled local folder and sets a resource status from the ages of the files it finds.
 * It also serves a paged file list and single-file downloads for one named folder. Process,
 * GetFilesDetails and GetFile all list files through GetFiles, which walks the folder (and its
 * subfolders when configured) into FoundFile records. SetStatus and CreateFilesDetails use the
 * same filter and the same thresholds: each threshold is the current time minus a configured span,
 * and a file dated at or before it is old. The only shared state is the logger.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.File;
using VALRITO.Models.Generic.Mustache.ViewModels;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    /// <summary>
    /// Checks the local (or mounted) folders of the settings' Folders list, and holds the age
    /// rules, the file list view and the gzip download the FTP helper shares.
    /// </summary>
    internal class LocalLocationsHelper
    {
        static readonly ILog log = LogManager.GetLogger("Local Location Helper");

        /// <summary>
        /// Returns one resource per enabled folder, in settings order. A folder whose listing or
        /// status check throws still gets its resource, marked Unavailable with the exception
        /// message, so one bad folder does not stop the others. This covers a missing directory,
        /// denied access and an unparsable time span.
        /// </summary>
        internal static List<Resource> Process(SettingsModel settingsModel)
        {
            var resources = new List<Resource>();

            foreach (FolderConfiguration folder in settingsModel.Folders.Where(f => f.Enabled))
            {
                // The resource is added before the listing so that it is returned even when the
                // try block fails.
                Resource resource = CreateResource(folder, folder.CategoryId);
                resources.Add(resource);

                try
                {
                    SetStatus(resource, folder, GetFiles(folder));
                }
                catch (Exception e)
                {
                    log.Error("Problem to list files", e);

                    resource.StatusCode = ResourceStatusCode.Unavailable;
                    resource.LogText = string.Format("Problem to list files: {0}", e.Message);
                }
            }

            return resources;
        }

        /// <summary>
        /// Lists the folder again on every call, so each page shows the disk as it is at request
        /// time. Throws ArgumentException through GetFolder when no folder matches.
        /// </summary>
        internal static SSHFilesDetailsViewModel GetFilesDetails(SettingsModel settingsModel, string resourceName, int categoryId, int applicationId, int numberOfItems, int page, FileOrder fileOrder)
        {
            FolderConfiguration folder = GetFolder(settingsModel, resourceName, categoryId, applicationId);

            SSHFilesDetailsViewModel viewModel = CreateFilesDetails(settingsModel, folder, GetFiles(folder), numberOfItems, page, fileOrder);
            // Set here because CreateFilesDetails takes the base location type, which has no
            // TimeEvaluationType.
            viewModel.TimeEvaluationType = folder.TimeEvaluationType.ToString();

            return viewModel;
        }

        internal static Transfer GetFile(SettingsModel settingsModel, string resourceName, int categoryId, int applicationId, string identifier)
        {
            FolderConfiguration folder = GetFolder(settingsModel, resourceName, categoryId, applicationId);

            // Only a file the configured listing reaches may be downloaded.
            FoundFile file = GetFiles(folder).FirstOrDefault(f => f.FullName == identifier);
            if (file == null)
            {
                throw new FileNotFoundException(string.Format("File not found in location '{0}': {1}", folder.Name, identifier));
            }

            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing. The stream is disposed only after CreateTransfer has copied it into the
            // compressed buffer.
            using (Stream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return CreateTransfer(file.Name, stream);
            }
        }

        /// <summary>
        /// Name, category and application id must all be equal, and the first match wins if there
        /// are duplicates. Enabled is not checked, so details and downloads also work for a
        /// disabled folder.
        /// </summary>
        internal static FolderConfiguration GetFolder(SettingsModel settingsModel, string resourceName, int categoryId, int applicationId)
        {
            FolderConfiguration folder = settingsModel.Folders.FirstOrDefault(f => f.Name == resourceName && f.CategoryId == categoryId && f.ApplicationId == applicationId);
            if (folder == null)
            {
                throw new ArgumentException(string.Format("No folder named '{0}'", resourceName));
            }
            return folder;
        }

        /// <summary>
        /// The test is inclusive. With a 0.00:10:00 span checked at 12:00:00, the threshold is
        /// 11:50:00: a file dated 11:50:00 or earlier is old, and one dated 11:50:01 is not.
        /// </summary>
        internal static bool IsFileOld(DateTime fileDate, DateTime allowedDate)
        {
            return DateTime.Compare(fileDate, allowedDate) <= 0;
        }

        /// <summary>
        /// Hands the collected file lines to the resource path and empties the list for the next
        /// path.
        /// </summary>
        internal static void SetErrorFilenamesElement(string folderPath, ResourcePath resourcePath, List<string> errorFiles)
        {
            // A null or empty list leaves ErrorFilenames unchanged. ToArray copies the lines, so
            // clearing the list afterwards does not empty the array.
            if (errorFiles != null && errorFiles.Count != 0)
            {
                resourcePath.ErrorFilenames = errorFiles.ToArray();
                errorFiles.Clear();
            }
        }

        /// <summary>
        /// categoryId is passed in separately because the base location type has no category;
        /// Process passes folder.CategoryId.
        /// </summary>
        internal static Resource CreateResource(BaseLocationConfiguration location, int categoryId)
        {
            Resource resource = new Resource
            {
                Name = location.Name,
                Description = location.Description,
                ApplicationId = location.ApplicationId,
                CategoryId = categoryId
            };

            // The dashed separator is added only after a user description, so an empty description
            // yields just the generated block.
            if (!string.IsNullOrEmpty(resource.Description)) resource.Description += "\r\n--------------\r\n";
            // The time spans are strings, which do not take format specifiers, so the configured
            // text is printed exactly as stored.
            resource.Description += string.Format("Folder: '{0}'\r\nFilter: '{1}'\r\nWarning time span: {2:c} (d.hh:mm:ss)\r\nError time span: {3:c} (d.hh:mm:ss)",
                                                        location.Folder,
                                                        location.Filter,
                                                        location.WarningTimeSpan,
                                                        location.ErrorTimeSpan);
            return resource;
        }

        /// <summary>
        /// Critical when a file the filters keep is older than the error time span, else Warning
        /// when one is older than the warning time span, else OK.
        /// </summary>
        internal static void SetStatus(Resource resource, BaseLocationConfiguration location, IEnumerable<FoundFile> files)
        {
            // TimeSpan.Parse throws FormatException on bad text. Example: an ErrorTimeSpan of
            // "0.00:20:00" checked at 10:00 gives a threshold of 09:40.
            DateTime errorTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(location.ErrorTimeSpan));
            DateTime warningTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(location.WarningTimeSpan));
            // The files are filtered once into a list so that both age checks look at the same
            // set.
            List<FoundFile> kept = files.Where(f => !FilterHelper.IgnoreFile(location, f.Name, (long)f.Length)).ToList();

            // The error threshold is tested first, so a file past both thresholds reports
            // Critical. A folder with no kept files falls through to Ok.
            if (kept.Any(f => IsFileOld(f.DateTime, errorTimeSpan)))
            {
                resource.StatusCode = ResourceStatusCode.Critical;
                resource.LogText = string.Format("Found file(s) that have been in the specified folder for longer than the error threshold time span {0}", TimeSpans.ToReadableString(TimeSpan.Parse(location.ErrorTimeSpan)));
            }
            else if (kept.Any(f => IsFileOld(f.DateTime, warningTimeSpan)))
            {
                resource.StatusCode = ResourceStatusCode.Warning;
                resource.LogText = string.Format("Found file(s) that have been in the specified folder for longer than the warning threshold time span {0}", TimeSpans.ToReadableString(TimeSpan.Parse(location.WarningTimeSpan)));
            }
            else
            {
                resource.StatusCode = ResourceStatusCode.Ok;
                resource.LogText = string.Empty;
            }
        }

        internal static SSHFilesDetailsViewModel CreateFilesDetails(SettingsModel settingsModel, BaseLocationConfiguration location, List<FoundFile> files, int numberOfItems, int page, FileOrder fileOrder)
        {
            SSHFilesDetailsViewModel viewModel = new SSHFilesDetailsViewModel
            {
                Name = location.Name,
                Sort = fileOrder,
                ErrorTimeSpan = TimeSpans.ToReadableString(TimeSpan.Parse(location.ErrorTimeSpan)),
                WarningTimeSpan = TimeSpans.ToReadableString(TimeSpan.Parse(location.WarningTimeSpan))
            };

            // These are the same thresholds and filter as SetStatus, so each row's status agrees
            // with the resource status.
            DateTime errorTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(location.ErrorTimeSpan));
            DateTime warningTimeSpan = DateTime.Now.Subtract(TimeSpan.Parse(location.WarningTimeSpan));
            DateTime now = DateTime.Now;

            foreach (FoundFile file in files.Where(f => !FilterHelper.IgnoreFile(location, f.Name, (long)f.Length)))
            {
                ResourceStatusCode resourceStatusCode = ResourceStatusCode.Ok;
                string overtime = string.Empty;
                // Overtime is the file's whole age, not the time past the threshold. For example,
                // a file 25 minutes old with a 20-minute error span is Critical, and its overtime
                // is based on 25 minutes.
                if (IsFileOld(file.DateTime, errorTimeSpan))
                {
                    resourceStatusCode = ResourceStatusCode.Critical;
                    overtime = TimeSpans.ToReadableString(now.Subtract(file.DateTime).Floor());
                }
                else if (IsFileOld(file.DateTime, warningTimeSpan))
                {
                    resourceStatusCode = ResourceStatusCode.Warning;
                    overtime = TimeSpans.ToReadableString(now.Subtract(file.DateTime).Floor());
                }

                viewModel.Files.Add(new FileRowViewModel
                {
                    Name = file.Name,
                    StatusCode = resourceStatusCode,
                    FullPath = file.FullName,
                    Time = file.DateTime.ToFormatedDateTime(settingsModel.CultureInfo),
                    DateTime = file.DateTime,
                    Size = SourceHelper.ConvertBytesToHigher(file.Length),
                    Overtime = overtime
                });
            }

            // Counted before paging, so the pager reflects every kept file and not just one page.
            int count = viewModel.Files.Count;

            // Rows are ordered oldest first, and pages are 1-based. With numberOfItems 20, page 3
            // skips 40 rows and takes the next 20. A page below 1 gives a negative skip, which
            // Skip treats as zero.
            viewModel.Files = viewModel.Files.OrderBy(f => f.DateTime)
                                       .Skip(numberOfItems * (page - 1))
                                       .Take(numberOfItems)
                                       .ToList();

            viewModel.Pagination = new PaginationViewModel(count, page, numberOfItems);
            viewModel.Pagination.GeneratePages();

            return viewModel;
        }

        /// <summary>
        /// The gzip of the content, as every download of this agent returns it.
        /// </summary>
        internal static Transfer CreateTransfer(string name, Stream content)
        {
            // The content is read from its current position to its end. The caller still owns the
            // stream and must dispose it.
            Transfer transfer = new Transfer();
            transfer.ContentType = "application/octet-stream";
            transfer.Format = FileFormat.gz;
            transfer.Name = name;

            using (MemoryStream ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so that its final block and
                // footer are written. ToArray still works after the gzip stream has closed ms.
                using (var zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    content.CopyTo(zip);
                }

                transfer.Content = ms.ToArray();
                // Size is the length of the compressed bytes, not of the original file.
                transfer.Size = transfer.Content.LongLength;
            }

            return transfer;
        }

        /// <summary>
        /// Throws when the root folder is missing or unreadable.
        /// </summary>
        private static List<FoundFile> GetFiles(FolderConfiguration folder)
        {
            var files = new List<FoundFile>();
            DirSearch(folder.Folder, folder, files);
            return files;
        }

        private static void DirSearch(string directory, FolderConfiguration folder, List<FoundFile> files)
        {
            // Only files directly inside this directory are added here. Any TimeEvaluationType
            // other than Modified uses the creation time.
            foreach (FileInfo fi in new DirectoryInfo(directory).GetFiles())
            {
                files.Add(new FoundFile
                {
                    Name = fi.Name,
                    FullName = fi.FullName,
                    Length = fi.Length,
                    DateTime = folder.TimeEvaluationType == TimeEvaluationType.Modified ? fi.LastWriteTime : fi.CreationTime
                });
            }

            // Subfolders are searched depth first. An exclusion is matched against the full path
            // returned by GetDirectories, ignoring case, so ExcludeChildFolder.Name must hold a
            // full path. An excluded folder's whole subtree is skipped, and an error in any
            // subfolder aborts the whole listing.
            if (folder.IncludeChildFolders)
            {
                IEnumerable<string> children = Directory.GetDirectories(directory)
                    .Where(dir => folder.ExcludeChildFolders == null || !folder.ExcludeChildFolders.Any(ecf => ecf.Name.ToLower() == dir.ToLower()));

                foreach (string dir in children)
                {
                    DirSearch(dir, folder, files);
                }
            }
        }
    }
}
