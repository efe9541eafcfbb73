/*
 * Loads HTML templates from a Templates folder beside the running executable, and packs a folder's
 * diagnostic log files plus a supplied info text into an in-memory zip. The zip method asks
 * GetLogFiles for matching files, copies each into its own entry, adds info.txt, then rewinds the
 * memory stream and hands it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using VALRITO.Libraries.Common.Generic;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace CYNOVIK.Libraries.Service.Helpers
{
    internal static class FileHelper
    {
        internal static string LoadTemplate(string templateName)
        {
            // A null or empty name returns an empty string; only a named template that is missing
            // raises FileNotFoundException.
            if (string.IsNullOrEmpty(templateName)) return string.Empty;
            
            string moduleName = Process.GetCurrentProcess().MainModule.FileName;
            string currentFolderPath = Path.GetDirectoryName(moduleName);
            // For example, "Welcome" resolves to Templates\Welcome.html inside the executable's
            // folder.
            string templatePath = Path.Combine(currentFolderPath, "Templates", $"{templateName}.html");
            if (!File.Exists(templatePath))
            {
                throw new FileNotFoundException($"Template {templatePath} could not be found.");
            }

            return File.ReadAllText(templatePath);
        }

        /// <summary>
        /// Provide zip stream of all diagnostics log files found in the given folder.
        /// It will add a text file named 'info.txt' info text in given stream object.
        /// </summary>
        /// <param name="infoText">Information text that will be added to ZIP file</param>
        /// <returns>File stream object</returns>
        internal static Stream DiagnosticsLogFilesZipStream(string folderPath, string infoText)
        {
            MemoryStream outputMemStream = new MemoryStream();
            using (ZipOutputStream zipStream = new ZipOutputStream(outputMemStream))
            {
                // Matches diagnostic.log.json and names with one digit after it, such as
                // diagnostic.log.json.3, ignoring case; diagnostic.log.json.10 is not included.
                List<FileInfo> files = GetLogFiles(folderPath, @"^diagnostic\.log\.json(\.[0-9])?$");
                foreach (FileInfo file in files)
                {
                    ZipEntry newEntry = new ZipEntry($"{file.Name}")
                    {
                        DateTime = file.LastWriteTimeUtc
                    };

                    zipStream.PutNextEntry(newEntry);

                    // FileShare.ReadWrite allows opening a log that another writer still has open.
                    using (FileStream fileStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        StreamUtils.Copy(fileStream, zipStream, new byte[4096]);
                    }

                    zipStream.CloseEntry();
                }

                zipStream.PutNextEntry(new ZipEntry("info.txt"){DateTime = DateTime.Now});
                StreamUtils.Copy(infoText.GenerateStreamFromString(), zipStream, new byte[4096]);
                zipStream.CloseEntry();

                // Without this, closing the zip stream would also close the MemoryStream that is
                // returned; Close still writes the zip's closing directory.
                zipStream.IsStreamOwner = false;

                zipStream.Close();
                // The caller reads from the start and owns the returned stream.
                outputMemStream.Position = 0;

            }

            return outputMemStream;
        }

        private static List<FileInfo> GetLogFiles(string folderPath, string regExFilter)
        {
            List<FileInfo> files = new List<FileInfo>();
            var directory = new DirectoryInfo(folderPath);
            foreach (var file in directory.GetFiles())
            {
                if (Regex.IsMatch(file.Name, regExFilter, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace))
                {
                    files.Add(file);
                }

            }

            return files;
        }

    }
}
