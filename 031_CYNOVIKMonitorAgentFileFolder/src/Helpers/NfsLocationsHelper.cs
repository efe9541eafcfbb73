/*
 * Checks folders on NFS servers for files older than configured warning and error ages, and serves
 * paged file listings and single-file gzip downloads for those folders. Process connects once per
 * connection group and reads the server's exported devices. For each folder it picks an export
 * whose name occurs in the folder path, mounts it, lists files (recursively if configured) and
 * turns file ages into one Resource status per folder. GetFilesDetails and GetFile look up one
 * configured location by name and application id, then list or read under the same device-matching
 * rule. Folder processing, listing and reads share one instance lock, and the normal path unmounts
 * before disconnecting.
 */
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;
using CYNOVIK.MonitorAgent.FileFolder.Models.ViewModels;
using VALRITO.Libraries.Common.Generic;
using VALRITO.Models.Generic.File;
using log4net;
using NFSLibrary;
using NFSLibrary.Protocols.Commons;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    /// <summary>
    /// Keeps per-instance state only in the lock object; the logger is static and shared by every
    /// instance.
    /// </summary>
    class NfsLocationsHelper
    {
        /// <summary>
        /// The logger is looked up by a fixed name rather than by type, so its output appears under
        /// that name in log4net configuration.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("NFS Location Helper");
        /// <summary>
        /// Monitor locks are reentrant, so GetFilesDetails can hold this lock and still call
        /// GetFiles, which takes it again, without deadlocking. Separate instances lock separate
        /// objects and do not block each other.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Returns one Resource per configuration in the group, in group order. Any exception that
        /// escapes the folder loop is swallowed by the outer catch, and the resources added up to
        /// that point are returned.
        /// </summary>
        public List<Resource> Process(SettingsModel settingsModel, IGrouping<NfsConnectionGroup, NfsLocationConfiguration> nfsConnectionGroup)
        {
            var resources = new List<Resource>();
            try
            {
                // Set only when connecting fails, and then reported as the exception message of
                // every folder in the group.
                string connectionError = null;
                NFSClient nfsClient = null;

                List<string> devices = null;
                List<string> debug = new List<string>();
                IPAddress ipAdress = null;
                Encoding encoding = null;

                //Optimize code, gets list of devices
                try
                {
                    // Connection failures are caught below instead of propagating, so every folder
                    // still gets a Resource, with Warning status.
                    nfsClient = ConnectNfsClient(nfsConnectionGroup.Key, out encoding, out ipAdress, out debug, out devices);
                    // Longest names first means a longer export wins over a shorter one it
                    // contains. For example, with exports "/opt" and "/opt/data" and folder
                    // "/opt/data/in", "/opt/data" is tried first and matched, leaving "/in" as the
                    // path to list.
                    devices = devices.OrderByDescending(d => d.Length).ToList(); //REduces time to find the devices
                    // Aggregate throws on an empty sequence, so a server with no exports lands in
                    // the catch below and the group is treated as not connected.
                    debug.Add(string.Format("Start foreach (string strDev in devices) [{0}]",
                        devices.Aggregate((c, n) => c + "\r\n" + n))
                        );
                }
                catch (Exception ex)
                {
                    // Nulled even if Connect itself succeeded, so the folder loop takes the
                    // not-connected branch for every folder.
                    nfsClient = null;
                    connectionError = string.Format("Could not connect to NFS, error: {0}", ex.Message);
                }

                lock (this._lock)
                {
                    // Each folder gets its own ResourcePath and tooltip list, so status and
                    // messages never carry over from one folder to the next.
                    foreach (var folder in nfsConnectionGroup)
                    {
                        var rp = ConvertFolderConfigurationToResourcePath(folder);
                        var tooltip = new List<string>();


                        if (nfsClient != null)
                        {
                            try
                            {
                                List<NsfFileInfo> list = null;
                                //Go to the highest level for the NFS
                                //Look for devices

                                try
                                {
                                    // The device test is a case-insensitive substring search, and
                                    // only the first matching export is used because of the break.
                                    // Substring(strDev.Length) then cuts that many characters from
                                    // the start of the folder path.
                                    foreach (string strDev in devices)
                                    {
                                        //Have the highest directory
                                        if (folder.Folder.ToLower().IndexOf(strDev.ToLower()) >= 0)
                                        {
                                            //replace the portion of the folder that is beign mounted
                                            //This will end up as the path relative to the mounted device
                                            // 10.140.4.8/opt/testpath/sub -> 10.140.4.8 is the device, remove that and the remaining is what is 
                                            //actually processed
                                            var folderPath = folder.Folder.Substring(strDev.Length);
                                            debug.Add(string.Format("Start nfsClient.MountDevice({0});", strDev));
                                            // The mount lasts only for this one listing and is
                                            // released before the next folder is handled.
                                            nfsClient.MountDevice(strDev);
                                            list = GetFilesRecursive(nfsClient, folderPath, rp, ref debug);
                                            // GetFilesRecursive flags directories as files too,
                                            // because IsFile is true for any type other than
                                            // NFBAD. The !IsDir test is what removes them here.
                                            list = list.Where(f => f.IsFile && !f.IsDir).ToList();
                                            debug.Add(string.Format("Start nfsClient.UnMountDevice(); {0};", strDev));
                                            nfsClient.UnMountDevice();
                                            break;
                                        }
                                    }
                                    debug.Add("End foreach (string strDev in devices)");
                                }
                                catch (Exception ex)
                                {
                                    // The exception is always rethrown to the per-folder catch
                                    // below, which turns it into a Warning for this folder only.
                                    if (devices == null)
                                    {
                                        log.Error("Could not Get Devices", ex);
                                    }
                                    throw;
                                }

                                // list is still null when no export name matched the folder path.
                                // The thrown message then becomes the folder's warning text.
                                if (list == null)
                                {
                                    throw new Exception(string.Format("Could not locate the folder {0}", folder.Folder));
                                }
                                log.Debug(string.Format("Number of files found: '{0}'.", list.Count));

                                var errors = 0;
                                var warnings = 0;
                                // Cutoffs are the current UTC time minus each configured span. For
                                // example, ErrorTimeSpan "01:00:00" at 12:00 UTC gives an
                                // errorDate of 11:00, and IsFileOld compares each file's date
                                // against that cutoff.
                                var now = DateTime.UtcNow;
                                var errorDate = now.Subtract(TimeSpan.Parse(rp.ErrorTimeSpan));
                                var warningDate = now.Subtract(TimeSpan.Parse(rp.WarningTimeSpan));

                                foreach (var file in list)
                                {
                                    DateTime fileDate;
                                    // Only Modified selects the modified time; every other
                                    // evaluation type falls back to the creation time.
                                    if (rp.TimeEvaluationType == TimeEvaluationType.Modified)
                                    {
                                        fileDate = file.ModifiedDateTime;
                                    }
                                    else
                                    {
                                        fileDate = file.CreateDateTime;
                                    }

                                    //Check the file size and filename filter
                                    if (!FilterHelper.IgnoreFile(rp, file.Filename, file.Size))
                                    {
                                        // Files rejected by the name or size filter are skipped
                                        // entirely and never affect status or counts.
                                        if (LocalLocationsHelper.IsFileOld(fileDate, errorDate))
                                        {
                                            // Once set to Error, the status stays Error: the
                                            // warning branch checks for it, so later files cannot
                                            // lower it back to Warning.
                                            rp.StatusCode = ResourceStatusCode.Error;
                                            errors++;
                                            // Per-file lines, holding the name and formatted date,
                                            // are added only for files past the error cutoff and
                                            // only when ReturnAllFileNames is set.
                                            if (rp.ReturnAllFileNames)
                                            {
                                                tooltip.Add($"{file.Filename} | {DateTimes.ToFormatedDateTime(fileDate, settingsModel.CultureInfo)}");
                                            }
                                        }
                                        else if (rp.StatusCode != ResourceStatusCode.Error && LocalLocationsHelper.IsFileOld(fileDate, warningDate))
                                        {
                                            rp.StatusCode = ResourceStatusCode.Warning;
                                            warnings++;
                                        }
                                    }//--- End Filter
                                } //--- End Foreach ---


                                // Only one summary line is added, and the error summary takes
                                // priority over the warning summary.
                                if (errors > 0)
                                {
                                    tooltip.Add(string.Format("Found file(s) that have been in the specified folder for longer than the error threshold time span {0}", TimeSpans.ToReadableString(TimeSpan.Parse(rp.ErrorTimeSpan))));
                                }
                                else if (warnings > 0)
                                {
                                    tooltip.Add(string.Format("Found file(s) that have been in the specified folder for longer than the warning threshold time span {0}", TimeSpans.ToReadableString(TimeSpan.Parse(rp.WarningTimeSpan))));
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure while listing or evaluating this folder sets its
                                // status to Warning, overwriting whatever status earlier files
                                // produced. The full connection trail is then logged at debug
                                // level.
                                log.Debug("Could not process NFS", ex);
                                rp.StatusCode = ResourceStatusCode.Warning;
                                tooltip.Add(ex.Message);
                                rp.ExceptionMessage = ex.Message;

                                LogFullDebug(debug, ipAdress, encoding, folder);
                            }

                            // Runs for both a successful and a caught failed evaluation, passing
                            // along whatever tooltip lines were collected.
                            LocalLocationsHelper.SetErrorFilenamesElement(rp.Folder, rp, tooltip);
                        }
                        else
                        {
                            // Not-connected branch: no listing is attempted, and the folder only
                            // carries the shared connection error.
                            rp.StatusCode = ResourceStatusCode.Warning;
                            rp.ExceptionMessage = connectionError;

                            LogFullDebug(debug, ipAdress, encoding, folder);
                        }

                        //MC message
                        var resource = new Resource()
                        {
                            StatusCode = rp.StatusCode,
                            LogText = "",
                            Description = rp.Description,
                            CategoryId = FileFolderCategories.NFSLocation,
                            ApplicationId = rp.ApplicationId,
                            Name = rp.Name
                        };
                        // The resource is added before LogText is filled in. The later assignments
                        // still reach the list entry because it holds the same object.
                        resources.Add(resource);

                        // An exception message takes priority over the list of error file names as
                        // the log text.
                        if (!String.IsNullOrEmpty(rp.ExceptionMessage))
                        {
                            resource.LogText = rp.ExceptionMessage;
                        }
                        else if (rp.ErrorFilenames != null)
                        {
                            resource.LogText = String.Join("\r\n", rp.ErrorFilenames);
                        }
                    } //--- End Folder iteration

                    // The client is disconnected once, after all folders in the group have been
                    // handled, and still inside the lock.
                    nfsClient.Disconnect();
                }
            }
            catch
            {
                //Ignore 
            }
            return resources;
        }

        /// <summary>
        /// Writes one debug entry: the connection parameters followed by every trail line joined
        /// with CRLF. It writes nothing when the trail is empty, which also avoids Aggregate
        /// throwing on an empty list. The 30 and true in the text are fixed literals, not values
        /// read from the connection.
        /// </summary>
        private static void LogFullDebug(List<string> debug, IPAddress ipAdress, Encoding encoding, NfsLocationConfiguration folder)
        {
            if (debug.Count > 0)
            {
                log.Debug(
                    string.Format("nfsClient.Connect({0}, {1}, {2}, {3}, {4}, {5})\r\n{6}",
                        ipAdress,
                        folder.UserId,
                        folder.GroupId,
                        30,
                        encoding,
                        true,
                        debug.Aggregate((c, n) => c + "\r\n" + n)
                    ));
            }
        }


        /// <summary>
        /// Single-folder counterpart of the listing inside Process. It connects, mounts the
        /// matching export, returns only plain files and disconnects. Failures propagate to the
        /// caller instead of becoming a status.
        /// </summary>
        private List<NsfFileInfo> GetFiles(NfsLocationConfiguration folder, ResourcePath rp)
        {
            List<NsfFileInfo> list = null;

            lock (_lock)
            {
                Encoding encoding;
                IPAddress ipAdress;

                // A connection failure here is not caught, so it reaches the caller straight from
                // ConnectNfsClient.
                var nfsClient = ConnectNfsClient(new NfsConnectionGroup(folder), out encoding, out ipAdress, out List<string> debug, out List<string> devices);

                try
                {
                    // Same longest-first ordering as in Process, so nested exports resolve to the
                    // most specific one.
                    devices = devices.OrderByDescending(d => d.Length).ToList(); //REduces time to find the devices

                    //The item is not always found   
                    //Go to the highest level for the NFS
                    //Look for devices
                    debug.Add(string.Format("Start foreach (string strDev in devices) [{0}]",
                             devices.Aggregate((c, n) => c + "\r\n" + n)));
                    // The first export whose name occurs in the folder path, case-insensitively,
                    // is mounted; the break stops at that first match.
                    foreach (string strDev in devices)
                    {
                        //Have the highest directory
                        if (folder.Folder.ToLower().IndexOf(strDev.ToLower()) >= 0)
                        {
                            //replace the portion of the folder that is beign mounted
                            //This will end up as the path relative to the mounted device
                            // 10.140.4.8/opt/testpath/sub -> 10.140.4.8 is the device, remove that and the remaining is what is 
                            //actually processed
                            var folderPath = folder.Folder.Substring(strDev.Length);
                            debug.Add(string.Format("Start nfsClient.MountDevice({0});", strDev));
                            nfsClient.MountDevice(strDev);

                            list = GetFilesRecursive(nfsClient, folderPath, rp, ref debug);

                            // Removes directories, which GetFilesRecursive also marks as files.
                            list = list.Where(f => f.IsFile && !f.IsDir).ToList();

                            debug.Add(string.Format("Start nfsClient.UnMountDevice(); {0};", strDev));
                            nfsClient.UnMountDevice();
                            break;
                        }
                    }

                    debug.Add("End foreach (string strDev in devices)");
                }
                catch (Exception ex)
                {
                    if (devices == null)
                    {
                        log.Error("Could not Get Devices", ex);
                    }

                    // Logs the trail gathered so far before rethrowing, so the steps leading up to
                    // the failure are kept.
                    LogFullDebug(debug, ipAdress, encoding, folder);

                    throw;
                }

                //Disconnect from the service
                nfsClient.Disconnect();
            }//END LOCK

            // Checked after the lock is released; a null list means no export matched the folder
            // path.
            if (list == null)
            {
                throw new Exception(string.Format("Could not locate the folder {0}", folder.Folder));
            }

            return list;
        }


        /// <summary>
        /// Builds a client for the group's NFS version, resolves the host to an IPv4 address,
        /// connects with or without user and group ids, and returns it together with the export
        /// list. Out parameters write straight into the caller's variables. If DNS or the IPv4
        /// check throws, debug and devices are left unassigned here, and a caller like Process
        /// keeps its initial empty trail.
        /// </summary>
        private static NFSClient ConnectNfsClient(NfsConnectionGroup folder, out Encoding encoding, out IPAddress ipAdress, out List<string> debug, out List<string> devices)
        {
            var nfsClient = new NFSClient(folder.Version);
            //Make sure we can read files that end with spaces (ASCII will ignore)
            encoding = Encoding.ASCII;
            // ASCII is the default, and UTF-8 is used only when the configuration asks for it.
            if (folder.Encoding == NfsEncoding.UTF8)
            {
                encoding = Encoding.UTF8;
            }

            IPAddress[] hostAddresses = Dns.GetHostAddresses(folder.Host);
            ipAdress = null;
            //First time - get the ip on the subnet, any will work         
            foreach (var address in hostAddresses)
            {
                // The loop does not break, so when DNS returns several IPv4 addresses the last one
                // is used.
                if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ipAdress = address;
                }
            }

            //Possibly only has a IPv6 - doubt that will happen, but better safe
            if (ipAdress == null)
            {
                // Thrown when DNS returns only non-IPv4 addresses; ipAdress has already been set
                // to null for the caller by this point.
                throw new Exception(string.Format("Host: '{0}' could not be resolved to a IPv4 address!", folder.Host));
            }


            //connection to NFS if can't will not be possible to continue, exception must be throw
            debug = new List<string>();
            devices = null;
            try
            {
                // With ids enabled, the configured user and group ids are sent on connect;
                // otherwise the address-only overload is used.
                if (folder.UseIdEnabled)
                {
                    debug.Add(string.Format("Try to connect to IP: {0}, user: {1}, group: {2}, encoding: {3}",
                        ipAdress,
                        folder.UserId,
                        folder.GroupId,
                        encoding
                    ));
                    nfsClient.Connect(ipAdress, folder.UserId, folder.GroupId, 60000, encoding, true);
                    debug.Add("Connected!");
                }
                else
                {
                    debug.Add(string.Format("Try to connect to IP: {0}",
                        ipAdress
                    ));
                    nfsClient.Connect(ipAdress);
                    debug.Add("Connected!");
                }

                //Get list of devices
                debug.Add("Start GetExportedDevices");
                // Export names come back from the server as plain strings and are later matched as
                // substrings of the configured folder path.
                devices = nfsClient.GetExportedDevices();
                debug.Add("End GetExportedDevices");
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so devices stays null for the caller whenever connecting or
                // reading exports fails.
                debug.Add("Could not Connect :(");
                log.Error("Could not Connect", ex);
                throw;
            }

            return nfsClient;
        }


        /// <summary>
        /// Lists one directory, fetches attributes for each entry, and returns this level's entries
        /// followed by those of subfolders when IncludeChildFolders is set. A leading slash is
        /// dropped and children are joined with a backslash: path "/in" becomes "in", an entry
        /// "a.txt" is stat'ed as "in\a.txt", and a subfolder "sub" is visited as "in\sub".
        /// Directories are part of the result as well, because IsFile is true for them.
        /// </summary>
        private static List<NsfFileInfo> GetFilesRecursive(NFSClient nfsClient, string path, ResourcePath resourcePath, ref List<string> debug)
        {
            List<NsfFileInfo> list = new List<NsfFileInfo>();
            // l holds only the current directory's entries; list gathers this level plus
            // everything found in recursion.
            List<NsfFileInfo> l = new List<NsfFileInfo>();


            if (path.Length > 0 && path.First() == '/')
            {
                path = path.Substring(1);
            }

            debug.Add(string.Format("Start to list from path: {0}", path));
            var items = nfsClient.GetItemList(path, true);
            debug.Add(string.Format("Found: {0}", items.Count));

            // Each entry costs one extra attribute request, so large directories mean many round
            // trips.
            foreach (var item in items)
            {
                // The "." and ".." entries are skipped, otherwise the recursion would revisit the
                // same folder or climb to its parent.
                if (item != ".." && item != ".")
                {
                    string ruta;
                    // At the export root the path is empty, so the entry name is used alone
                    // instead of gaining a leading separator.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        ruta = item;
                    }
                    else
                    {
                        ruta = path + "\\" + item;
                    }

                    var nfsAttribute = nfsClient.GetItemAttributes(ruta, false);

                    // Dates are rebuilt from their ticks with kind Utc; the clock value is
                    // unchanged, but later comparisons with DateTime.UtcNow and ToLocalTime treat
                    // them as UTC.
                    l.Add(new NsfFileInfo()
                    {
                        Filename = item,
                        Path = path,
                        Size = nfsAttribute.Size,
                        CreateDateTime = new DateTime(nfsAttribute.CreateDateTime.Ticks, DateTimeKind.Utc),
                        ModifiedDateTime = new DateTime(nfsAttribute.ModifiedDateTime.Ticks, DateTimeKind.Utc),
                        IsFile = nfsAttribute.NFSType != NFSItemTypes.NFBAD,
                        IsDir = nfsAttribute.NFSType == NFSItemTypes.Directory
                    });
                }
            }

            //Add files
            list.AddRange(l.Where(i => i.IsFile));

            // Recursion happens only when child folders are enabled; otherwise only this
            // directory's entries are returned.
            if (resourcePath.IncludeChildFolders)
            {
                foreach (var item in l.Where(i => i.IsDir))
                {
                    string fullname;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        fullname = item.Filename;
                    }
                    else
                    {
                        fullname = path + "\\" + item.Filename;
                    }

                    // The relative path is appended straight onto the configured folder string
                    // before being compared with each excluded name, and a match skips that
                    // folder's whole subtree.
                    if (!resourcePath.ExcludeChildFolder.Any(exc => exc.Name.Compare(resourcePath.Folder + fullname)))
                    {
                        list.AddRange(GetFilesRecursive(nfsClient, fullname, resourcePath, ref debug));
                    }
                }
            }
            return list;
        }


        /// <summary>
        /// Copies the location settings into a fresh ResourcePath, so each call gets its own status
        /// and error fields.
        /// </summary>
        private static ResourcePath ConvertFolderConfigurationToResourcePath(NfsLocationConfiguration folder)
        {
            var rp = new ResourcePath();
            rp.ApplicationId = folder.ApplicationId;
            rp.Description = folder.Description;
            rp.Name = folder.Name;
            rp.Folder = folder.Folder;
            rp.WarningTimeSpan = folder.WarningTimeSpan;
            rp.ErrorTimeSpan = folder.ErrorTimeSpan;
            rp.IncludeChildFolders = folder.IncludeChildFolders;
            rp.ExcludeChildFolder = folder.ExcludeChildFolders;
            rp.Filter = folder.Filter;
            rp.Description = folder.Description;
            rp.TimeEvaluationType = folder.TimeEvaluationType;
            rp.ReturnAllFileNames = folder.ReturnAllFileNames;
            // Every folder starts as Ok and is only raised by old files or exceptions.
            rp.StatusCode = ResourceStatusCode.Ok;
            rp.FilterSizeEnabled = folder.FilterSizeEnabled;
            rp.FilterSizeMax = folder.FilterSizeMax;
            rp.FilterSizeMin = folder.FilterSizeMin;
            return rp;
        }

        /// <summary>
        /// Builds a page of file rows for one configured location. Each kept file gets its own Ok,
        /// Warning or Error status and a readable age. Rows are sorted oldest first by local time
        /// before paging, and the total count excludes filtered files, so the pagination matches
        /// the rows that can be shown.
        /// </summary>
        internal SSHFilesDetailsViewModel GetFilesDetails(SettingsModel settingsModel, string resourceName, int applicationId, int numberOfItems, int page, FileOrder fileOrder)
        {
            var folder = GetNfsLocation(settingsModel, resourceName, applicationId);
            var rp = ConvertFolderConfigurationToResourcePath(folder);

            var viewModel = new SSHFilesDetailsViewModel()
            {
                Name = folder.Name,
                Sort = fileOrder,
                TimeEvaluationType = Enum.GetName(typeof(TimeEvaluationType), folder.TimeEvaluationType),
                ErrorTimeSpan = TimeSpans.ToReadableString(TimeSpan.Parse(folder.ErrorTimeSpan)),
                WarningTimeSpan = TimeSpans.ToReadableString(TimeSpan.Parse(folder.WarningTimeSpan))
            };

            List<NsfFileInfo> list;
            // GetFiles takes the same lock again, which is allowed because the lock is reentrant.
            lock (_lock)
            {
                list = GetFiles(folder, rp);
            }

            // The count starts at all listed files and is reduced for each file the filter
            // rejects.
            var count = list.Count;
            var now = DateTime.UtcNow;
            var errorDate = now.Subtract(TimeSpan.Parse(folder.ErrorTimeSpan));
            var warningDate = now.Subtract(TimeSpan.Parse(folder.WarningTimeSpan));

            foreach (var file in list)
            {
                if (FilterHelper.IgnoreFile(rp, file.Filename, file.Size))
                {
                    count--;
                    continue;
                }

                var statusCode = ResourceStatusCode.Ok;
                DateTime fileDate;
                if (folder.TimeEvaluationType == TimeEvaluationType.Created)
                {
                    fileDate = file.CreateDateTime;
                }
                else
                {
                    fileDate = file.ModifiedDateTime;
                }
                // The age is measured from the same instant used for the cutoffs, floored, and
                // turned into readable text for display.
                var overTime = TimeSpans.ToReadableString(TimeSpans.Floor(now.Subtract(fileDate)));

                // Unlike Process, the status is decided per row, so one old file does not change
                // the rows of its neighbours.
                if (LocalLocationsHelper.IsFileOld(fileDate, errorDate))
                {
                    statusCode = ResourceStatusCode.Error;
                }
                else if (LocalLocationsHelper.IsFileOld(fileDate, warningDate))
                {
                    statusCode = ResourceStatusCode.Warning;
                }

                string fullPath;
                // The path is rebuilt with the same backslash joining used while listing, and
                // files at the export root show just their name.
                if (string.IsNullOrWhiteSpace(file.Path))
                {
                    fullPath = file.Filename;
                }
                else
                {
                    fullPath = file.Path + "\\" + file.Filename;
                }

                // The UTC-kind date is converted to the agent's local time for both the displayed
                // text and the sort key.
                var localDateTime = fileDate.ToLocalTime();
                viewModel.Files.Add(new FileRowViewModel()
                {
                    Name = file.Filename,
                    StatusCode = statusCode,
                    FullPath = fullPath,
                    Time = DateTimes.ToFormatedDateTime(localDateTime, settingsModel.CultureInfo),
                    DateTime = localDateTime,
                    Size = Doubles.ConvertByteSizeToString(file.Size),
                    Overtime = overTime
                });
            }

            // Pages are 1-based. For example, page 2 with 20 items per page skips 20 rows and
            // takes the next 20.
            viewModel.Files = viewModel.Files.OrderBy(f => f.DateTime).Skip((numberOfItems * (page - 1))).Take(numberOfItems).ToList();
            viewModel.Pagination = new VALRITO.Models.Generic.Mustache.ViewModels.PaginationViewModel(count, page, numberOfItems);
            viewModel.Pagination.GeneratePages();

            return viewModel;
        }

        /// <summary>
        /// A non-positive applicationId matches only locations with id 0. FirstOrDefault returns
        /// the first match when names repeat, and null when none match.
        /// </summary>
        private static NfsLocationConfiguration GetNfsLocation(SettingsModel settingsModel, string resourceName, int applicationId)
        {
            NfsLocationConfiguration folder;
            if (applicationId <= 0)
            {
                folder = settingsModel.NFSLocations.FirstOrDefault(l => l.Name == resourceName && l.ApplicationId == 0);
            }
            else
            {
                folder = settingsModel.NFSLocations.FirstOrDefault(l => l.Name == resourceName && l.ApplicationId == applicationId);
            }

            return folder;
        }

        /// <summary>
        /// Reads one file from a configured location and returns it gzip-compressed. The identifier
        /// is a path relative to the mounted export and must lie under the folder's own path below
        /// that export. The whole file is buffered in memory, then compressed into a byte array.
        /// </summary>
        internal Transfer GetFile(SettingsModel settingsModel, string resourceName, int applicationId, string identifier)
        {
            var folder = GetNfsLocation(settingsModel, resourceName, applicationId);
            var tf = new Transfer();
            //the site does not request this, but it allows the future downloaded file to have the proper file extension
            tf.ContentType = "application/octet-stream";
            tf.Format = FileFormat.GZip;
            int blockSize = 0;

            // The block size depends on the NFS version; any other version throws before a
            // connection is opened.
            switch (folder.Version)
            {
                case NFSClient.NFSVersion.NFSv2:
                    blockSize = 8064;
                    break;
                case NFSClient.NFSVersion.NFSv3:
                    blockSize = 8000;
                    break;
                default:
                    throw new NotImplementedException();
            }

            Stream fileStream = new MemoryStream();
            var outsideFolder = false;

            lock (_lock)
            {
                var nfsClient = new NFSClient(folder.Version);
                Encoding encoding = Encoding.ASCII;
                if (folder.Encoding == NfsEncoding.UTF8)
                {
                    encoding = Encoding.UTF8;
                }

                // The first DNS address is used as returned, without the IPv4 selection done in
                // ConnectNfsClient.
                IPAddress[] hostAddresses = Dns.GetHostAddresses(folder.Host);

                if (folder.UseIdEnabled)
                {
                    nfsClient.Connect(hostAddresses[0], folder.UserId, folder.GroupId, 60000, encoding, true);
                }
                else
                {
                    nfsClient.Connect(hostAddresses[0]);
                }

                //Get list of devices
                var devices = nfsClient.GetExportedDevices();
                // Exports are tried in server order here, without the longest-first sorting used
                // for listing, and the first one whose name occurs in the folder path is used.
                foreach (var item in devices)
                {
                    if (folder.Folder.ToLower().IndexOf(item.ToLower()) >= 0)
                    {
                        // The check runs before mounting. With folder "/opt/data/in" and export
                        // "/opt/data", the remaining path is "/in". Then "in/x.log" passes, while
                        // "in" alone or "in/../etc/x" is rejected.
                        if (!IsWithinFolder(folder.Folder.Substring(item.Length), identifier))
                        {
                            outsideFolder = true;
                            break;
                        }

                        nfsClient.MountDevice(item);

                        // The identifier is read as a path on the mounted export, and the bytes
                        // are appended to the memory stream.
                        Read(nfsClient, blockSize, identifier, ref fileStream);

                        nfsClient.UnMountDevice();
                        break;
                    }
                }

                nfsClient.Disconnect();
            }

            // The exception is thrown only after the lock is released and the client disconnected,
            // and the unused buffer is closed first.
            if (outsideFolder)
            {
                fileStream.Close();
                throw new UnauthorizedAccessException(string.Format("The file '{0}' is not located in the folder {1}", identifier, folder.Folder));
            }

            var name = identifier;
            // The download name is the last path segment, so "in/sub/x.log" becomes "x.log".
            if (identifier.IndexOf("\\") > 0 || identifier.IndexOf("/") > 0)
            {
                var b = identifier.Split(new[] { "\\", "/" }, StringSplitOptions.RemoveEmptyEntries);
                name = b[b.Length - 1];
            }
            tf.Name = name;

            // Read leaves the memory stream positioned at its end, so it is rewound before
            // copying.
            fileStream.Position = 0;
            // The compressed bytes are taken only after the GZipStream is disposed, because
            // disposing writes the final gzip block into byteStreamCompressed.
            using (var byteStreamCompressed = new MemoryStream())
            {
                //Compress the file
                using (var compressionStream = new GZipStream(byteStreamCompressed, CompressionMode.Compress))
                {
                    try
                    {
                        CopyTo(fileStream, compressionStream);
                    }
                    finally
                    {
                        fileStream.Close();
                    }
                }

                //Get the compressed bytes
                var bytes = byteStreamCompressed.ToArray();
                // The size reported is that of the compressed content, not the original file.
                tf.Size = bytes.LongLength;
                tf.Content = bytes;
            }

            return tf;
        }


        /// <summary>
        /// Reads the file block by block, capping each request to the bytes still expected from the
        /// attribute size. It stops when that count reaches zero or a read returns nothing. For
        /// example, a 20000-byte file with 8000-byte blocks is read as 8000, 8000 and 4000 bytes. A
        /// zero-length file writes nothing, but the stream is still flushed and CompleteIO still
        /// runs.
        /// </summary>
        public static void Read(NFSClient nfsClient, int _blockSize, string fileFullName, ref Stream outputStream)
        {
            if (outputStream != null)
            {
                var fileInfo = nfsClient.GetItemAttributes(fileFullName, true);
                long size = fileInfo.Size;
                long offset = 0;
                // One buffer is reused for every block and passed by ref to the client's Read.
                byte[] w = (byte[])Array.CreateInstance(typeof(byte), _blockSize);
                {
                    int i;
                    var TotalBytesToWrite = _blockSize;
                    do
                    {
                        // Once the remaining size is smaller than a block, the request shrinks to
                        // it, and a zero remainder leaves the loop before any further read.
                        if (size < TotalBytesToWrite) TotalBytesToWrite = (int)size;
                        if (TotalBytesToWrite == 0) break;
                        //read from the other
                        i = (int)nfsClient.Read(fileFullName, offset, TotalBytesToWrite, ref w);
                        //and write
                        outputStream.Write(w, 0, i);

                        size -= i;
                        offset += i;
                    }
                    while (i != 0);
                    // The flush and CompleteIO run after the loop whichever way it ended,
                    // including the early break.
                    outputStream.Flush();
                    nfsClient.CompleteIO();
                }
            }
            else
            {
                throw new NullReferenceException("OutputStream parameter must not be null!");
            }
        }

        /// <summary>
        /// Compares path segments split on both separator kinds, with empty segments dropped, so
        /// "in//x" is treated like "in/x". The file must have more segments than the folder, must
        /// contain no "." or ".." segment, and must match every folder segment exactly and
        /// case-sensitively.
        /// </summary>
        private static bool IsWithinFolder(string folderPath, string fileFullName)
        {
            var separators = new[] { '\\', '/' };
            var baseParts = folderPath.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var fileParts = fileFullName.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            if (fileParts.Length <= baseParts.Length || fileParts.Any(p => p == "." || p == ".."))
            {
                return false;
            }

            for (int i = 0; i < baseParts.Length; i++)
            {
                if (!string.Equals(baseParts[i], fileParts[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until the source reports end of stream by returning 0.
        /// </summary>
        private static void CopyTo(Stream src, Stream dest)
        {
            var bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }
    }
}
