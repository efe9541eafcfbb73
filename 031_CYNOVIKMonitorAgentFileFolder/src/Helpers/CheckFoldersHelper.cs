/*
 * Checks configured folders for files that have stayed there too long. Each folder is rated Ok,
 * Warning, Error or Unavailable by comparing each file's creation or last-write time against two
 * age limits. Process turns the settings into fresh ResourcePath objects, gathers files with
 * DirSearch and classifies them with IsFileOld. It then attaches file names or a summary line
 * through SetErrorFilenamesElement. GetFilesDetails runs the same scan for one resource and
 * returns per-file rows, and every call reads the file system again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using CYNOVIK.MonitorAgent.FileFolder.Models;
using System.IO;

namespace CYNOVIK.MonitorAgent.FileFolder.Helpers
{
    public static class CheckFoldersHelper
    {
        /// <summary>
        /// Appends the files directly in sDir and then, when child folders are included, recurses
        /// depth-first into each subfolder. An excluded entry's Name is compared, ignoring case,
        /// with the full subfolder path that Directory.GetDirectories returns, so entries must hold
        /// full paths. An excluded folder is skipped with its whole subtree, and the check repeats
        /// at every depth.
        /// </summary>
        private static void DirSearch(string sDir, ref List<FileInfo> files, bool includeChildFolders, List<ExcludeChildFolder> excludedChildFolders )
        {
            DirectoryInfo d = new DirectoryInfo(@sDir);

            files.AddRange(d.GetFiles());

            if ( includeChildFolders )
            {
                string[] dirArray = Directory.GetDirectories( @sDir ).Where( dir => !excludedChildFolders.Any( ecf => ecf.Name.ToLower() == dir.ToLower() )).ToArray();

                foreach ( var dir in dirArray )
                {
                    DirSearch( dir, ref files, includeChildFolders, excludedChildFolders );
                }
            }
        }

        /// <summary>
        /// Returns one ResourcePath per configured folder, in configuration order, each with its
        /// final StatusCode and with ErrorFilenames when there was something to report. A failure
        /// on one folder marks only that folder Unavailable, but a span string that TimeSpan.Parse
        /// rejects throws before any folder is checked.
        /// </summary>
        public static List<ResourcePath> Process(SettingsModel settingsModel)
        {
            LogToTrace("Process() entered...");

            // This list is shared by all folders; SetErrorFilenamesElement empties it after
            // copying it onto each item, so it starts empty for the next folder.
            List<string> errorFilenamesList = new List<string>();
            List<string> warningFilenamesList = new List<string>();

            LogToTrace("Process() selecting nodes.");

            List<ResourcePath> errorList = GetResourcesFromConfiguration(settingsModel);

            foreach (ResourcePath item in errorList)
            {
                try
                {
                    // Warning names are kept apart so they can be dropped when the same folder
                    // also has error files.
                    warningFilenamesList.Clear();
                    List<FileInfo> files = new List<FileInfo>();
                    TimeSpan maxErrorFileTimeSpan = new System.TimeSpan();
                    int errorFileCount = 0;
                    TimeSpan maxWarningFileTimeSpan = new System.TimeSpan();
                    int warningFileCount = 0;

                    if (!string.IsNullOrEmpty(item.Description))
                        item.Description += " ";

                    item.Description += String.Format("Folder: '{0}'. Filter: '{1}'. Time for files before warning is raised {2:c}, error {3:c} (d.hh:mm:ss)",
                        item.Folder,
                        item.Filter,
                        item.WarningTimeSpan.ToString(),
                        item.ErrorTimeSpan.ToString());

                    // Throwing here sends a missing folder to the catch below, which reports it as
                    // Unavailable with the exception message.
                    if (!Directory.Exists(item.Folder))
                    {
                        LogToTrace(String.Format("Directory not found '{0}.", item.Folder));
                        throw new DirectoryNotFoundException();
                    }

                    DirSearch( item.Folder, ref files, item.IncludeChildFolders, item.ExcludeChildFolder );

                    LogToTrace(String.Format("Number of files found: '{0}'.", files.Count));

                    // Both limits are fixed once per folder, so every file is measured against the
                    // same instant. With an ErrorTimeSpan of 2 hours and a scan at 12:00, a file
                    // dated 10:00 or earlier counts as an error.
                    DateTime dtLimitError = DateTime.Now.Subtract(item.ErrorTimeSpan);
                    DateTime dtLimitWarning = DateTime.Now.Subtract(item.WarningTimeSpan);

                    int count = 0;
                    foreach (FileInfo fi in files)
                    {
                        count++;

                        // Created compares CreationTime; any other evaluation type uses
                        // LastWriteTime.
                        DateTime fileDate = item.TimeEvaluationType == TimeEvaluationType.Modified ? fi.LastWriteTime : fi.CreationTime;

                        // An empty or blank filter accepts every file. Otherwise the bare file
                        // name must match the regex anywhere, ignoring case and ignoring unescaped
                        // whitespace in the pattern. An invalid pattern throws and makes the
                        // folder Unavailable.
                        if (String.IsNullOrWhiteSpace(item.Filter) || Regex.IsMatch( fi.Name, item.Filter, RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase ))
                        {
                            // The error limit is tested first, so a file past both limits counts
                            // only as an error.
                            if (IsFileOld(fileDate, dtLimitError))
                            {
                                item.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
                                errorFileCount++;

                                if (item.ReturnAllFileNames)
                                {
                                    errorFilenamesList.Add(String.Format("{0} | {1}", fi.ToString(), GetFormattedFileTime(fileDate)));
                                }
                                else
                                {
                                    // When per-file names are not wanted, only the greatest age is
                                    // kept, for the summary line.
                                    if (maxErrorFileTimeSpan < DateTime.Now.Subtract(fileDate))
                                        maxErrorFileTimeSpan = DateTime.Now.Subtract(fileDate);
                                }

                            }
                            else if (item.StatusCode != Libraries.Contracts.DataContracts.ResourceStatusCode.Error &&
                                IsFileOld(fileDate, dtLimitWarning))
                            {
                                // This is reached only while no earlier file in this folder has
                                // set Error, so warning-age files after the first error file are
                                // not counted.
                                item.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Warning;
                                warningFileCount++;

                                if (item.ReturnAllFileNames)
                                {
                                    warningFilenamesList.Add(String.Format("{0} | {1}", fi.ToString(), GetFormattedFileTime(fileDate)));
                                }
                                else
                                {
                                    if (maxWarningFileTimeSpan < DateTime.Now.Subtract(fileDate))
                                        maxWarningFileTimeSpan = DateTime.Now.Subtract(fileDate);
                                }
                            }
                        }
                    }

                    // Summary mode adds one line: the error summary if any file passed the error
                    // limit, otherwise the warning summary. For example, 3 error files whose
                    // oldest is 1.02:03:04.005 old give "Found 3 file(s) ... 1 day(s) and
                    // 02:03:04.005."
                    if (!item.ReturnAllFileNames)
                    {
                        if (errorFileCount > 0)
                        {
                            errorFilenamesList.Add(GetFormatedMaxFileTime(errorFileCount, maxErrorFileTimeSpan));
                        }
                        else if (warningFileCount > 0)
                        {
                            errorFilenamesList.Add(GetFormatedMaxFileTime(warningFileCount, maxWarningFileTimeSpan));
                        }
                    }
                    else if ( errorFileCount <= 0 && warningFileCount > 0 )
                    {
                        errorFilenamesList.AddRange( warningFilenamesList );
                    }
                }
                catch (Exception ex)
                {
                    // A missing folder, a file system error or a bad filter all end here. Names
                    // collected before the failure stay in the list, with the message appended.
                    LogToTrace(ex.ToString());

                    item.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Unavailable;
                    errorFilenamesList.Add(ex.Message);
                }

                // Wrapping the item in a one-element list lets the folder lookup find it; this
                // call also clears the shared list for the next folder.
                SetErrorFilenamesElement( item.Folder, new List<ResourcePath> { item }, errorFilenamesList );
            }

            LogToTrace("Process() finished...");

            return errorList;
        }

        /// <summary>
        /// Copies each SettingsPath into a new ResourcePath with status Ok, parsing both spans with
        /// TimeSpan.Parse, so "1.02:00:00" becomes one day and two hours. A fresh list is built on
        /// every call, so changes Process makes to status or description never reach
        /// GetFilesDetails.
        /// </summary>
        private static List<ResourcePath> GetResourcesFromConfiguration( SettingsModel settingsModel )
        {
            List<ResourcePath> returnValue = new List<ResourcePath>();

            foreach (var item in settingsModel.Folders)
            {
                ResourcePath resource = new ResourcePath();
                resource.ApplicationId = item.ApplicationId;
                resource.CategoryId = item.CategoryId;
                resource.Description = item.Description;
                resource.Name = item.Name;
                resource.Folder = item.Folder;
                resource.WarningTimeSpan = TimeSpan.Parse(item.WarningTimeSpan);
                resource.ErrorTimeSpan = TimeSpan.Parse(item.ErrorTimeSpan);
                resource.ReturnAllFileNames = item.ReturnAllFileNames;
                resource.IncludeChildFolders = item.IncludeChildFolders;
                resource.ExcludeChildFolder = item.ExcludeChildFolders;
                resource.Filter = item.Filter;
                resource.Description = item.Description;
                resource.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Ok;
                resource.TimeEvaluationType = item.TimeEvaluationType;

                returnValue.Add(resource);
            }

            return returnValue;
        }

        /// <summary>
        /// Finds the first resource whose application id, category id and name all match, with the
        /// name compared case-sensitively. Every filtered file past a limit becomes a FileDetails
        /// row, error rows before warning rows. TimeEvaluationType is set only when a resource
        /// matched; no match yields an empty list.
        /// </summary>
        internal static FilesDetails GetFilesDetails(SettingsModel settingsModel, string resourceName, int categoryId, int applicationId, string sort = "desc")
        {
            FilesDetails returnValue = new FilesDetails();
            FilesDetails returnValueWarn = new FilesDetails();
            returnValue.Files = new List<FileDetails>();
            returnValueWarn.Files = new List<FileDetails>();
            
            foreach (ResourcePath item in GetResourcesFromConfiguration(settingsModel))
            {
                if (item.ApplicationId == applicationId &&
                    item.CategoryId == categoryId &&
                    String.Compare(item.Name, resourceName) == 0)
                {

                    try
                    {
                        returnValue.TimeEvaluationType = item.TimeEvaluationType.ToString();

                        List<FileInfo> files = new List<FileInfo>();

                        // There is no existence check here, so a missing folder throws from the
                        // directory read and ends up as the single Unavailable row built in the
                        // catch.
                        DirSearch( item.Folder, ref files, item.IncludeChildFolders, item.ExcludeChildFolder );

                        DateTime dtLimitError = DateTime.Now.Subtract(item.ErrorTimeSpan);
                        DateTime dtLimitWarning = DateTime.Now.Subtract(item.WarningTimeSpan);
                        foreach (FileInfo fi in files)
                        {
                            DateTime fileDate = item.TimeEvaluationType == TimeEvaluationType.Modified ? fi.LastWriteTime : fi.CreationTime;

                            if (string.IsNullOrWhiteSpace(item.Filter) || Regex.IsMatch(fi.Name, item.Filter, RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase))
                            {
                                // Unlike Process, each file is classified on its own, so warning
                                // rows are still added after an error row.
                                if (IsFileOld(fileDate, dtLimitError))
                                {
                                    FileDetails fileDetails = new FileDetails();
                                    fileDetails.Name = fi.Name;
                                    fileDetails.Directory = fi.DirectoryName;
                                    fileDetails.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Error;
                                    fileDetails.Time = GetFormattedFileTime(fileDate, includeTitle: false);
                                    if (item.TimeEvaluationType == TimeEvaluationType.Created)
                                        fileDetails.DateTime = fi.CreationTime;
                                    else
                                        fileDetails.DateTime = fi.LastWriteTime;

                                    returnValue.Files.Add(fileDetails);
                                }
                                else if ( IsFileOld( fileDate, dtLimitWarning ) )
                                {
                                    FileDetails fileDetails = new FileDetails();
                                     fileDetails.Name = fi.Name;
                                    fileDetails.Directory = fi.DirectoryName;
                                    fileDetails.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Warning;
                                    fileDetails.Time = GetFormattedFileTime( fileDate, includeTitle: false );
                                    returnValueWarn.Files.Add( fileDetails );

                                    if ( item.TimeEvaluationType == TimeEvaluationType.Created )
                                        fileDetails.DateTime = fi.CreationTime;
                                    else
                                        fileDetails.DateTime = fi.LastWriteTime;
                                }
                            }
                        }

                        // Stops at the first matching resource, so later entries with the same
                        // name, category and application are never scanned.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The failure is returned as a row: the message goes in Name, the resource
                        // name in Directory and the current time in Time.
                        FileDetails fileDetails = new FileDetails();
                        fileDetails.Name = ex.Message;
                        fileDetails.Directory = item.Name;
                        fileDetails.StatusCode = Libraries.Contracts.DataContracts.ResourceStatusCode.Unavailable;
                        fileDetails.Time = GetFormattedFileTime(DateTime.Now, includeTitle: false);
                        returnValue.Files.Add(fileDetails);
                        break;
                    }
                }
            }
            returnValue.Files.AddRange( returnValueWarn.Files );
            // Sorting and the cap apply only above 30 rows; 30 or fewer keep the
            // error-then-warning order. Any sort value other than "desc" puts the oldest first.
            // With 40 rows and "desc", the 30 newest by DateTime remain, errors and warnings
            // mixed.
            if (returnValue.Files.Count > 30)
            {
                if (sort == "desc")
                    returnValue.Files = returnValue.Files.OrderByDescending(t => t.DateTime).Take(30).ToList();
                else
                    returnValue.Files = returnValue.Files.OrderBy(t => t.DateTime).Take(30).ToList();

            }

            return returnValue;
        }

        /// <summary>
        /// Copies the names onto the item whose Folder equals folderPath exactly, then clears
        /// errorFiles. The copy must come first because the caller reuses that same list. A null or
        /// empty list leaves ErrorFilenames untouched.
        /// </summary>
        public static void SetErrorFilenamesElement( string folderPath, List<ResourcePath> errorList, List<string> errorFiles )
        {
		    LogToTrace("SetErrorFilenamesElement() entered...");

            if (errorFiles != null && errorFiles.Count != 0)
            {
                errorList.Find( x => x.Folder == folderPath ).ErrorFilenames = errorFiles.ToArray();
                errorFiles.Clear();
            }

            LogToTrace("SetErrorFilenamesElement() finished...");
        }

        /// <summary>
        /// Returns true when fileDate is at or before allowedDate, so a file dated exactly on the
        /// limit counts as old.
        /// </summary>
        public static bool IsFileOld(DateTime fileDate, DateTime allowedDate)
        {
            if(DateTime.Compare(fileDate, allowedDate) <= 0)
            {
                return true;
            }

            return false;
        }

        public static string GetFormattedFileTime(DateTime fileDate, bool includeTitle = true)
        {
            // Produces year-month-day text with a 24-hour time and seconds.
            string formattedTime = fileDate.ToString("yyyy-MM-dd HH:mm:ss");

            return formattedTime;
        }

        /// <summary>
        /// Builds the summary line: days are unpadded, hours, minutes and seconds are padded to two
        /// digits, and milliseconds to three.
        /// </summary>
        public static string GetFormatedMaxFileTime(int fileCount, TimeSpan overTime)
        {
            return String.Format("Found {0} file(s) that have been in the specified folder for more than the allowed time, file with longest time in folder: {1} day(s) and {2}:{3}:{4}.{5}",
                    fileCount,
                    overTime.Days.ToString(),
                    overTime.Hours.ToString("D2"),
                    overTime.Minutes.ToString("D2"),
                    overTime.Seconds.ToString("D2"),
                    overTime.Milliseconds.ToString("D3"));
        }

        private static void LogToTrace(string msg)
        {
            Trace.WriteLine(msg);
        }
    }
}
