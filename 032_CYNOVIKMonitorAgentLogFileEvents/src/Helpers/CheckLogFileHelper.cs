/*
 * Evaluates configured log-file checks and returns their outcome as Resource statuses. It also
 * serves the matching log files for detail views and for download. CheckLogFileContent reads files
 * whose names match a pattern and tests their rows through MatchRows. CheckLogFileEvent and
 * GetDetails pair start and end lines by a captured value across the files chosen by
 * GetLogFiles(LogFileEvent), and time each pair against warning and error spans: the first stops
 * at its first error, while the second builds one row per problem and pages the rows.
 * GetLogFileEvent finds a configuration by name and application, and GetFile, GetAllFilesAsZip and
 * the paged GetLogFiles overload return file contents or listings for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using VALRITO.Models.Generic.File;
using CYNOVIK.Libraries.ServiceApi;
using ICSharpCode.SharpZipLib.Zip;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.LogFileEvents.Models;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.Settings;
using CYNOVIK.MonitorAgent.LogFileEvents.Models.ViewModels;

namespace CYNOVIK.MonitorAgent.LogFileEvents.Helpers
{
  /// <summary>
  /// Static-only helper. The only state it keeps itself is the logger; the Validated and MatchText
  /// values that MatchRows writes live on the caller's configuration objects.
  /// </summary>
  public class CheckLogFileHelper
    {
        /// <summary>
        /// Logger for the debug traces in CheckLogFileEvent, which are written only when
        /// SettingsModel.Debug is on, and for the exception logged when that check fails.
        /// </summary>
        static ILog log = LogManager.GetLogger("CheckLogFileHelper");

        /// <summary>
        /// This method will check the specified file content and give a resource as a status
        /// </summary>
        /// <param name="lfc"></param>
        /// <returns>Resource</returns>
        internal static Resource CheckLogFileContent(LogFileContent lfc)
        {
            // Name, folder and application identify the result. StatusCode is left unset here and
            // is filled by the file loop, the catch block or the no-files check below.
            Resource serviceLogResource = new Resource
                                              {
                                                  Name = lfc.Name,
                                                  Description = lfc.Folder,
                                                  CategoryId = LogFileEventsCategories.LogFileContent,
                                                  ApplicationId = lfc.ApplicationId
                                              };

            // Becomes true once any file passes the name and age filter. If it stays false, the
            // result is Unknown with a "no log files" text.
            var matchingfiles = false;
            try
            {
                // With no day limit every file qualifies, because any LastWriteTime is later than
                // DateTime.MinValue. With NotOlderThanNumberOfDays = 7, the cutoff is seven days
                // before now in local time, which is the same clock as the local LastWriteTime it
                // is compared with.
                var from = DateTime.MinValue;
                if (lfc.NotOlderThanNumberOfDays.HasValue)
                {
                    from = DateTime.Now.AddDays(-lfc.NotOlderThanNumberOfDays.Value);
                }

                var directoryInfo = new DirectoryInfo(lfc.Folder);
                // GetFiles runs here and throws into the catch when the folder is missing; the
                // Where filter runs lazily inside the foreach. lfc.File is an unanchored regular
                // expression, not a wildcard, so it can match anywhere in the file name.
                var files = directoryInfo.GetFiles().Where(f => Regex.IsMatch(f.Name, lfc.File) && f.LastWriteTime > from);
                
                // Each file overwrites StatusCode, so the status reflects the last file
                // enumerated. LogText is set only by failing files and is not cleared when a later
                // file passes.
                foreach (var file in files)
                {
                    if (!matchingfiles) matchingfiles = true;
                    // The whole file is read into memory as an array of lines before matching.
                    string[] rows = File.ReadAllLines(file.FullName);
                    // MatchRows sets Validated on the objects in lfc.RegularExpressions, and this
                    // method does not reset them. An expression matched in one file therefore
                    // still counts as matched for the following files.
                    var failedExpressions = MatchRows(rows, lfc.RegularExpressions);
                    if (failedExpressions == null)
                    {
                        serviceLogResource.StatusCode = ResourceStatusCode.Ok;
                    }
                    else
                    {
                        serviceLogResource.StatusCode = ResourceStatusCode.Error;
                        // The prefix is followed directly, with no separator, by one sentence per
                        // failed expression. A should-match expression failed because no row
                        // matched it; a should-not-match expression failed because some row did.
                        var logText = "Validation failed on log file(s)";
                        foreach (var re in failedExpressions)
                        {
                            // ShouldMatch on the returned item tells which of the two failure
                            // kinds MatchRows put it in.
                            if (re.ShouldMatch)
                                logText += String.Format("Regular Expression '{0}' did not match. ", re.RegularExpressionMatch);
                            else
                                logText += String.Format("Regular Expression '{0}' did match, even though it should not.", re.RegularExpressionMatch);
                        }
                        serviceLogResource.LogText = logText;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as a missing folder, an invalid pattern or an unreadable
                // file, returns Unknown at once with the full exception text and skips the
                // no-files check.
                serviceLogResource.StatusCode = ResourceStatusCode.Unknown;
                serviceLogResource.LogText = ex.ToString();
                return serviceLogResource;
            }
            if(!matchingfiles)
            {
                // Reached only when no file passed the name and age filter; an existing but
                // non-matching folder ends here rather than in the catch.
                serviceLogResource.StatusCode = ResourceStatusCode.Unknown;
                serviceLogResource.LogText = String.Format("No log files found matching Regular Expression  '{0}'.", lfc.File);
            }
            return serviceLogResource;
        }

        /// <summary>
        /// This method will match the rows against the regular expressions and return the ones that failed, or null if all passed
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="regularExpressions"></param>
        /// <returns></returns>
        public static IEnumerable<LogFileContentRegularExpression> MatchRows(string[] rows, List<LogFileContentRegularExpression> regularExpressions)
        {
            // Row numbers are 1-based and go into MatchText for the first row that validates an
            // expression.
            int rowNumber = 1;
            foreach (var row in rows)
            {
                // Only expressions not yet validated are tested, and the break stops at the first
                // one that matches this row, so one row validates at most one expression. Example:
                // with the single row "ab" and the expressions "a" then "b", only "a" is
                // validated, because "b" would need a later row.
                foreach (var expression in regularExpressions.Where(re => !re.Validated))
                {
                    if (Regex.IsMatch(row, expression.RegularExpressionMatch))
                    {
                        expression.Validated = true;
                        expression.MatchText = String.Format("Match in row {0}", rowNumber);
                        break;
                    }
                }
                rowNumber++;
            }

            // Passing means every ShouldMatch expression was validated and no ShouldMatch=false
            // expression was. An empty expression list gives zero on both sides and returns null
            // (pass). An empty rows array validates nothing, so it passes only when no expression
            // has ShouldMatch set.
            var allShouldMatchValidated = regularExpressions.Count(re => re.ShouldMatch) ==
                                          regularExpressions.Count(re => re.ShouldMatch && re.Validated);
            var notAllowedMatches = regularExpressions.Count(re => !re.ShouldMatch && re.Validated);

            // Null, not an empty list, is the pass signal that CheckLogFileContent tests for.
            if (allShouldMatchValidated && notAllowedMatches == 0)
            {
                return null;
            }

            var failedExpressions = new List<LogFileContentRegularExpression>();
            if (!allShouldMatchValidated)
            {
                // Except yields the ShouldMatch expressions left unvalidated. It compares with the
                // type's default equality and, as a set operation, yields each distinct item once.
                failedExpressions.AddRange(
                                           regularExpressions.Where(re => re.ShouldMatch).Except(
                                                                                                 regularExpressions.Where(re => re.ShouldMatch && re.Validated)));
            }
            if (notAllowedMatches != 0)
            {
                // Forbidden expressions that matched follow the missing required ones, so the
                // caller's text lists them in that order.
                failedExpressions.AddRange(regularExpressions.Where(re => !re.ShouldMatch && re.Validated));
            }
            return failedExpressions;
        }


        /// <summary>
        /// This method will check the LogFileEvent and evaluate any of the configuration and give a resource of type LogFileEvents as an outcome
        /// </summary>
        /// <param name="lfe"></param>
        /// <returns>Resource</returns>
        internal static Resource CheckLogFileEvent(LogFileEvent lfe, SettingsModel settingsModel)
        {
            // Starts at Ok, and only the checks below move it to Warning, Error or Unknown. A run
            // that finds no files, or finds only pairs within the limits, stays Ok.
            Resource resource = new Resource
                                {
                                    Name = lfe.Name,
                                    Description = lfe.Folder,
                                    StatusCode = ResourceStatusCode.Ok,
                                    CategoryId = LogFileEventsCategories.LogFileEvents,
                                    ApplicationId = lfe.ApplicationId
                                };

            try
            {
                // A blank ClearDateTime gives DateTimeOffset.MinValue, which lets every line pass
                // the date cutoffs. A value that does not parse throws into the catch and yields
                // Unknown.
                var clearDateTime = GetClearDateTime(lfe);

                // Files are chosen by the IncludeFileByTime mode; GetLogFiles(LogFileEvent) holds
                // the rules for each mode.
                var matchedLogFiles = GetLogFiles(lfe);

                if(settingsModel.Debug)
                {
                    log.Debug(string.Format("Found {0} log files", matchedLogFiles.Count));
                }

                // Open operations: each captured value maps to the date, file and line of its
                // start match. An entry is added at a start line and removed at its end line or on
                // an error, so what remains after all files are the operations whose end was not
                // seen.
                var valueDateLocationList = new Dictionary<string, ValueDateLocation>();

                // Set by every error inside the line loop so the outer file loop stops too; a
                // plain break leaves only the while loop.
                var breakCheck = false;

                // Files are processed oldest write first, so an operation that starts in one file
                // and ends in a later file is still paired, because the open set carries over
                // between files.
                foreach (var logFile in matchedLogFiles.OrderBy(lf => lf.LastWriteTime))
                {
                    if(settingsModel.Debug)
                    {
                        log.Debug(
                                  string.Format("Checking log file {0}",
                                                logFile.Name));
                    }

                    // FileShare.ReadWrite allows opening a file that another process still holds
                    // open for writing. The reader detects a byte order mark and otherwise reads
                    // UTF-8.
                    using (StreamReader file = new StreamReader(new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read,FileShare.ReadWrite), Encoding.UTF8 , true, 1024))
                    {
                        string line;

                        int lineNumber = 0;

                        while ((line = file.ReadLine()) != null)
                        {
                            lineNumber++;
                            // A line is tested as a start first, so a line that also matches
                            // EndMatch.LineContains is handled only as a start. Lines that match
                            // neither pattern are ignored.
                            if (Regex.IsMatch(line, lfe.StartMatch.LineContains))
                            {
                                // When MatchDate does not match, startMatch.Value is empty and the
                                // DateTime.Parse below throws, which ends the whole check as
                                // Unknown.
                                var startMatch = Regex.Match(line, lfe.StartMatch.MatchDate);

                                var startMatchDate = DateTime.MinValue;

                                // MatchDateGroups names the groups to read the date from.
                                // GetDateFromGroups returns MinValue when none of them captured,
                                // and that case is reported as an error instead of throwing.
                                if (!string.IsNullOrWhiteSpace(lfe.StartMatch.MatchDateGroups))
                                {
                                    startMatchDate = GetDateFromGroups(lfe.StartMatch, startMatch);
                                    if (startMatchDate == DateTime.MinValue)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText = String.Format("Found no start date match on line: {0} in file: '{1}'", lineNumber, logFile.Name);
                                        breakCheck = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    // Without group settings, the full text matched by MatchDate
                                    // is parsed with the current culture.
                                    startMatchDate = DateTime.Parse(startMatch.Value);
                                }

                                // Starts older than the clear time are skipped. The cast converts
                                // the DateTime according to its Kind, with unspecified treated as
                                // local, so it compares with the offset-aware clear time as an
                                // instant.
                                if ((DateTimeOffset) startMatchDate < clearDateTime) continue;

                                // The captured value is the key that pairs this start with its end
                                // line. MatchValueGroups picks groups from the match; otherwise
                                // the whole matched text is used.
                                var startValueMatch = Regex.Match(line, lfe.StartMatch.MatchValue);

                                string matchValue;

                                if (!string.IsNullOrWhiteSpace(lfe.StartMatch.MatchValueGroups))
                                {
                                    matchValue = GetValueFromGroups(lfe.StartMatch, startValueMatch);
                                }
                                else
                                {
                                    matchValue = startValueMatch.Value;
                                }

                                // A second start for a value that is still open means the first
                                // one never ended. This is an error and stops the whole check.
                                if (valueDateLocationList.ContainsKey(matchValue))
                                {
                                    resource.StatusCode = ResourceStatusCode.Error;
                                    resource.LogText =
                                        String.Format(
                                                      "Found no ending match for value '{0}' on line: {1} in file: '{2}'",
                                                      matchValue, lineNumber, logFile.Name);
                                    breakCheck = true;
                                    break;
                                }

                                var valueDate = new ValueDateLocation
                                                    {DateTime = startMatchDate, Filename = logFile.Name, Line = lineNumber};

                                // Recorded before the ErrorIfOnLine test so that the removal in
                                // that branch finds the entry.
                                valueDateLocationList.Add(matchValue, valueDate);
                                

                                // ErrorIfOnLine is an optional pattern whose presence on a start
                                // line is an error by itself. The open entry is dropped and the
                                // check stops.
                                if (!string.IsNullOrWhiteSpace(lfe.StartMatch.ErrorIfOnLine))
                                {
                                    var startMatchError = Regex.Match(line, lfe.StartMatch.ErrorIfOnLine);

                                    if (startMatchError.Success)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText =
                                            String.Format(
                                                          "Found a value '{0}' in start match which is not allowed, line: {1} in file: '{2}'",
                                                          startMatchError.Value, lineNumber, logFile.Name);
                                        valueDateLocationList.Remove(matchValue);
                                        breakCheck = true;
                                        break;
                                    }
                                }

                            }
                            else if (Regex.IsMatch(line, lfe.EndMatch.LineContains))
                            {
                                // Handled like the start date: a missing MatchDate match makes
                                // Parse throw and the result Unknown, while an empty group result
                                // is an error.
                                var endMatch = Regex.Match(line, lfe.EndMatch.MatchDate);

                                var endMatchDate = DateTime.MinValue;

                                if (!string.IsNullOrWhiteSpace(lfe.EndMatch.MatchDateGroups))
                                {
                                    endMatchDate = GetDateFromGroups(lfe.EndMatch, endMatch);
                                    if (endMatchDate == DateTime.MinValue)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText = String.Format("Found no start date match on line: {0} in file: '{1}'",
                                                                         lineNumber, logFile.Name);
                                        breakCheck = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    endMatchDate = DateTime.Parse(endMatch.Value);
                                }

                                // End lines older than the clear time are skipped in the same way
                                // as starts.
                                if ((DateTimeOffset) endMatchDate < clearDateTime) continue;

                                // The value must be captured the same way as at the start line, or
                                // the lookup below finds no open entry.
                                var endValueMatch = Regex.Match(line, lfe.EndMatch.MatchValue);

                                string matchValue;

                                if (!string.IsNullOrWhiteSpace(lfe.EndMatch.MatchValueGroups))
                                {
                                    matchValue = GetValueFromGroups(lfe.EndMatch, endValueMatch);
                                }
                                else
                                {
                                    matchValue = endValueMatch.Value;
                                }

                                // This test runs before the lookup, so a forbidden pattern on an
                                // end line is an error even when no open start exists for the
                                // value.
                                if (!string.IsNullOrWhiteSpace(lfe.EndMatch.ErrorIfOnLine))
                                {
                                    var endMatchError = Regex.Match(line, lfe.EndMatch.ErrorIfOnLine);
                                    if (endMatchError.Success)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText =
                                            String.Format(
                                                          "Found '{0}' for value '{1}' in end match which is not allowed, line: {2} in file: '{3}'",
                                                          endMatchError.Value, matchValue, lineNumber, logFile.Name);
                                        valueDateLocationList.Remove(matchValue);
                                        breakCheck = true;
                                        break;
                                    }
                                }

                                // An end with no open start, for example one whose start was
                                // before the clear time or in a file not selected, is ignored. The
                                // error threshold is tested before the warning one, so exceeding
                                // both is an error. Example: start 10:00:00, ErrorTimeSpan
                                // 00:05:00, WarningTimeSpan 00:01:00; an end at 10:03:00 gives
                                // Warning, and an end at 10:06:00 gives Error and stops the check.
                                if (valueDateLocationList.ContainsKey(matchValue))
                                {
                                    // TimeSpan.Parse runs for every closed pair, so an unparsable
                                    // ErrorTimeSpan or WarningTimeSpan throws into the catch the
                                    // first time a pair closes. The dates are compared as parsed,
                                    // with no conversion between kinds.
                                    if (valueDateLocationList[matchValue].DateTime.Add(TimeSpan.Parse(lfe.ErrorTimeSpan)) < endMatchDate)
                                    {
                                        resource.StatusCode = ResourceStatusCode.Error;
                                        resource.LogText =
                                            String.Format(
                                                          "The operation with value '{0}' took longer than the allowed threshold, start on line: {1} in file: '{2}', end on line: {3} in file: '{4}'",
                                                          matchValue, valueDateLocationList[matchValue].Line,
                                                          valueDateLocationList[matchValue].Filename, lineNumber, logFile.Name);
                                        valueDateLocationList.Remove(matchValue);
                                        breakCheck = true;
                                        break;
                                    }
                                    
                                    if (valueDateLocationList[matchValue].DateTime.Add(TimeSpan.Parse(lfe.WarningTimeSpan)) < endMatchDate)
                                    {
                                        // A warning does not stop the scan. A later error replaces
                                        // it, and later pairs within the limits do not reset it to
                                        // Ok.
                                        resource.StatusCode = ResourceStatusCode.Warning;
                                        resource.LogText =
                                            String.Format(
                                                          "The operation with value '{0}' took longer than the allowed threshold, start on line: {1} in file: '{2}', end on line: {3} in file: '{4}'",
                                                          matchValue, valueDateLocationList[matchValue].Line,
                                                          valueDateLocationList[matchValue].Filename, lineNumber, logFile.Name);
                                        valueDateLocationList.Remove(matchValue);
                                    }

                                    // Each closed pair leaves the open set, so the same value can
                                    // start again later without being taken as a duplicate.
                                    valueDateLocationList.Remove(matchValue);
                                }
                            }
                        }
                    }

                    // Stops the file loop after an error, so later files are not read and the open
                    // set is not checked against now.
                    if (breakCheck) break;
                }

                // Open starts are judged against the current local time, and only when no error
                // was already found. Example: a start at 09:00 with ErrorTimeSpan 01:00:00,
                // checked at 10:30, is an error.
                if (valueDateLocationList.Count > 0 && resource.StatusCode != ResourceStatusCode.Error)
                {
                    var now = DateTime.Now;
                    foreach (var valueDatePair in valueDateLocationList)
                    {
                        // The first open entry enumerated that is past the error threshold ends
                        // the loop, and its text replaces any earlier warning text.
                        if (valueDatePair.Value.DateTime.Add(TimeSpan.Parse(lfe.ErrorTimeSpan)) < now)
                        {
                            resource.StatusCode = ResourceStatusCode.Error;
                            resource.LogText =
                                (String.Format(
                                               "The operation with value '{0}' took longer than the allowed threshold, and was not found in any of the searched file(s), start on line: {1} in file: '{2}'",
                                               valueDatePair.Key, valueDatePair.Value.Line,
                                               valueDatePair.Value.Filename));
                            break;
                        }
                        // Once a warning is set, later entries are checked only against the error
                        // threshold, so the text keeps the first warning found.
                        if (resource.StatusCode != ResourceStatusCode.Warning)
                        { 
                            if (valueDatePair.Value.DateTime.Add(TimeSpan.Parse(lfe.WarningTimeSpan)) < now)
                            {
                                resource.StatusCode = ResourceStatusCode.Warning;
                                resource.LogText =
                                    (String.Format(
                                                   "The operation with value '{0}' took longer than the allowed threshold, and was not found in any of the searched file(s), start on line: {1} in file: '{2}'",
                                                   valueDatePair.Key, valueDatePair.Value.Line,
                                                   valueDatePair.Value.Filename));
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from file access, regular expressions, or date and time-span parsing
                // land here. The full exception goes to the diagnostics log, and only its message
                // goes into the result.
                log.Error(
                          String.Format("Failed to check log files for {0}", lfe.Name),
                          ex);
                resource.StatusCode = ResourceStatusCode.Unknown;
                resource.LogText =
                    String.Format(
                                  "Failed to check log files, error: {0}, see more in the diagnostics log file",
                                  ex.Message);
            }

            return resource;
        }

        /// <summary>
        /// This method will return the ClearDateTime from a LogFileEvent and return a DateTimeOffset
        /// </summary>
        /// <param name="lfe"></param>
        /// <returns>DateTimeOffset</returns>
        private static DateTimeOffset GetClearDateTime(LogFileEvent lfe)
        {
            // DateTimeOffset.Parse takes an explicit offset from the text and assumes the local
            // offset when the text has none. A blank or whitespace setting gives MinValue, meaning
            // no cutoff.
            DateTimeOffset clearDateTime = DateTimeOffset.MinValue;

            if (!string.IsNullOrWhiteSpace(lfe.ClearDateTime))
            {
                clearDateTime = DateTimeOffset.Parse(lfe.ClearDateTime);
            }

            return clearDateTime;
        }

        /// <summary>
        /// MatchValueGroups is a comma-separated list of group numbers or names, tried in order.
        /// The first group that took part in the match supplies the value, and null is returned
        /// when none did. Entries are not trimmed, so "1, 2" looks up a group named " 2".
        /// </summary>
        private static string GetValueFromGroups(RegexMatch regExMatch, Match valueMatch)
        {
            string matchValue = null;
            foreach (string valueGroup in regExMatch.MatchValueGroups.Split(','))
            {
                // A leading digit selects lookup by number, and int.Parse then reads the whole
                // entry, so an entry such as "1a" throws. Example: with "2,user" and group 2
                // unmatched, the named group "user" supplies the value.
                if (Regex.IsMatch(valueGroup, "^[0-9]{1}"))
                {
                    if (valueMatch.Groups[int.Parse(valueGroup)].Success)
                    {
                        matchValue = valueMatch.Groups[int.Parse(valueGroup)].Value;
                        break;
                    }
                }
                else
                {
                    if (valueMatch.Groups[valueGroup].Success)
                    {
                        matchValue = valueMatch.Groups[valueGroup].Value;
                        break;
                    }
                }
            }

            return matchValue;
        }

        /// <summary>
        /// Follows the same group-list rule as GetValueFromGroups, reading MatchDateGroups. Returns
        /// DateTime.MinValue when no listed group captured, which callers treat as "no date found".
        /// </summary>
        private static DateTime GetDateFromGroups(RegexMatch regExMatch, Match dateTimeMatch)
        {
            DateTime date = DateTime.MinValue;

            foreach (string valueGroup in regExMatch.MatchDateGroups.Split(','))
            {
                if (Regex.IsMatch(valueGroup, "^[0-9]{1}"))
                {
                    if (dateTimeMatch.Groups[int.Parse(valueGroup)].Success)
                    {
                        var matchString = dateTimeMatch.Groups[int.Parse(valueGroup)].Value;

                        // Commas become periods, so a time with comma-separated fractions such as
                        // 12:00:00,123 parses as 12:00:00.123. DateTime.Parse uses the current
                        // culture and throws on text it cannot read.
                        matchString = matchString.Replace(",", ".");

                        date = DateTime.Parse(matchString);
                        break;
                    }
                }
                else
                {
                    if (dateTimeMatch.Groups[valueGroup].Success)
                    {
                        var matchString = dateTimeMatch.Groups[valueGroup].Value;
                        
                        matchString = matchString.Replace(",", ".");
                        
                        date = DateTime.Parse(matchString);
                        break;
                    }
                }
            }

            return date;
        }

        /// <summary>
        /// This method will return a list of FileInfo matching the configuration of a specified LogFileEvent.
        /// </summary>
        /// <param name="lfe"></param>
        /// <returns></returns>
        private static List<FileInfo> GetLogFiles(LogFileEvent lfe)
        {
            // The clear time is converted to UTC for comparison with the UTC file times below. A
            // blank ClearDateTime leaves MinValue, so the Modified and Created modes include every
            // file.
            DateTimeOffset clearDateTime = GetClearDateTime(lfe).ToUniversalTime();

            DateTimeOffset utcNow = DateTimeOffset.UtcNow;

            // Window for the time-span modes: one day unless IncludeFileTimeSpan parses as a
            // TimeSpan. Example: "02:00:00" keeps the files written, or created, in the last two
            // hours under ModifiedTimeSpan or CreatedTimeSpan.
            var fileCreatedDateFrom = TimeSpan.FromDays(1);

            TimeSpan includeFileTimeSpan;
            if (TimeSpan.TryParse(lfe.IncludeFileTimeSpan, out includeFileTimeSpan))
            {
                fileCreatedDateFrom = includeFileTimeSpan;
            }
            
            var matchedLogFiles = new List<FileInfo>();

            var directoryInfo = new DirectoryInfo(lfe.Folder);
            // Only the top level of the folder is listed; subfolders are not searched. A missing
            // folder throws to the caller.
            FileInfo[] foundFiles = directoryInfo.GetFiles();
            foreach (FileInfo fileInfo in foundFiles)
            {
                // Filter is a regular expression matched case-insensitively against the file name.
                // With IgnorePatternWhitespace, unescaped spaces in the pattern are ignored and
                // "#" starts a comment.
                if (Regex.IsMatch(fileInfo.Name, lfe.Filter, RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase))
                {
                    // Refresh reloads the cached file times so that the comparisons below see
                    // current values.
                    fileInfo.Refresh();

                    // Each mode applies its own test; a mode not named in this chain adds no
                    // files.
                    if (lfe.IncludeFileByTime == IncludeFileByTime.Modified)
                    {
                        if (fileInfo.LastWriteTimeUtc > clearDateTime)
                        {
                            matchedLogFiles.Add(fileInfo);
                        }
                    }
                    else if (lfe.IncludeFileByTime == IncludeFileByTime.Created)
                    {
                        if (fileInfo.CreationTimeUtc > clearDateTime)
                        {
                            matchedLogFiles.Add(fileInfo);
                        }
                    }
                    else if (lfe.IncludeFileByTime == IncludeFileByTime.ModifiedTimeSpan)
                    {
                        if (fileInfo.LastWriteTimeUtc > utcNow - fileCreatedDateFrom)
                        {
                            matchedLogFiles.Add(fileInfo);
                        }
                    }
                    else if(    lfe.IncludeFileByTime == IncludeFileByTime.CreatedTimeSpan)
                    {
                        if (fileInfo.CreationTimeUtc > utcNow - fileCreatedDateFrom)
                        {
                            matchedLogFiles.Add(fileInfo);
                        }
                    }
                    else if(lfe.IncludeFileByTime == IncludeFileByTime.CreatedClearTimeSpan)
                    {
                        // Includes files created up to one window length before the clear time, so
                        // files created shortly before the clear time are kept as well.
                        if (fileInfo.CreationTimeUtc > clearDateTime - fileCreatedDateFrom)
                        {
                            matchedLogFiles.Add(fileInfo);
                        }
                    }
                    else if(lfe.IncludeFileByTime == IncludeFileByTime.EvaluateAll || lfe.IncludeFileByTime == IncludeFileByTime.LastCreated || lfe.IncludeFileByTime == IncludeFileByTime.LastModified)
                    {
                        // These modes take every name match. The Last modes are cut down to one
                        // file after the loop.
                        matchedLogFiles.Add(fileInfo);
                    }
                }
            }

            // For LastCreated and LastModified, only the newest file by creation time or local
            // write time is kept. With zero or one file the list is unchanged; on equal times the
            // stable sort keeps the one listed later.
            if (lfe.IncludeFileByTime == IncludeFileByTime.LastCreated || lfe.IncludeFileByTime == IncludeFileByTime.LastModified)
            {
                if (matchedLogFiles.Count > 1)
                {
                    if(lfe.IncludeFileByTime == IncludeFileByTime.LastCreated)
                        matchedLogFiles = matchedLogFiles.OrderBy(lf => lf.CreationTime).ToList();
                    else if(lfe.IncludeFileByTime == IncludeFileByTime.LastModified)
                        matchedLogFiles = matchedLogFiles.OrderBy(lf => lf.LastWriteTime).ToList();

                    var last = matchedLogFiles.Last();
                    matchedLogFiles.Clear();
                    matchedLogFiles.Add(last);
                }
            }

            return matchedLogFiles;
        }

        internal static LogFileEventsDetailsViewModel GetDetails(SettingsModel settingsModel, string resourceName, int applicationId, int numberOfItems, int page)
        {
            var lfe = GetLogFileEvent(settingsModel, resourceName, applicationId);
            var clearDateTime = GetClearDateTime(lfe);

            // The clear time and the file set come from the same helpers the status check uses.
            var matchedLogFiles = GetLogFiles(lfe);

            // Both spans are parsed here, and no exception is caught in this method, so an
            // unparsable setting reaches the caller.
            var logFileEventsDetailsViewModel = new LogFileEventsDetailsViewModel
                                                {
                                                    Name = lfe.Name,
                                                    Sort = Order.DESC,
                                                    ErrorTimeSpan = SourceHelper.TimeSpanToReadableString(TimeSpan.Parse(lfe.ErrorTimeSpan)),
                                                    WarningTimeSpan = SourceHelper.TimeSpanToReadableString(TimeSpan.Parse(lfe.WarningTimeSpan))
                                                };

            // One row for each error or warning found; pairs within both limits produce no row.
            var events = new List<LogFileEventsDetailsRowViewModel>();

            // Open starts keyed by captured value, also holding the line text so that rows can
            // show it.
            var valueDateLocationList = new Dictionary<string, ValueDateLocationEventDetails>();

            // Latest start recorded for each value, kept after the open entry is removed. It fills
            // the start details for an end line with a forbidden pattern when the open entry is
            // already gone.
            var valueDateLocationListAlreadyHandled = new Dictionary<string, ValueDateLocationEventDetails>();

            // Shared across lines and files. It is created at a start line and, if not handed to
            // events, the next end line fills its end fields into that same object.
            LogFileEventsDetailsRowViewModel eventDetailsRow = null;

            foreach (var logFile in matchedLogFiles.OrderBy(lf => lf.LastWriteTime))
            {
                // Shares read, write and delete access, so another process can keep writing,
                // renaming or deleting the file while it is read.
                using (StreamReader file = new StreamReader(new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete), Encoding.UTF8, true, 1024))
                {
                    string line;

                    int lineNumber = 0;

                    while ((line = file.ReadLine()) != null)
                    {
                        lineNumber++;
                        if (Regex.IsMatch(line, lfe.StartMatch.LineContains))
                        {
                            // Every start line gets a fresh row, replacing any row that was not
                            // used.
                            eventDetailsRow = new LogFileEventsDetailsRowViewModel();

                            var startMatch = Regex.Match(line, lfe.StartMatch.MatchDate);

                            var startMatchDate = DateTime.MinValue;

                            if (!string.IsNullOrWhiteSpace(lfe.StartMatch.MatchDateGroups))
                            {
                                startMatchDate = GetDateFromGroups(lfe.StartMatch, startMatch);
                                // Unlike the status check, this adds an error row and continues
                                // with the next line instead of stopping.
                                if (startMatchDate == DateTime.MinValue)
                                {
                                    eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                                    eventDetailsRow.LogText = String.Format("Found no start date match on line: {0} in file: '{1}'", lineNumber, logFile.Name);
                                    eventDetailsRow.StartMatchLineNumber = lineNumber.ToString();
                                    eventDetailsRow.StartMatchFilename = logFile.Name;
                                    eventDetailsRow.StartMatchLine = line;
                                    events.Add(eventDetailsRow);
                                    eventDetailsRow = null;
                                    continue;
                                }
                            }
                            else
                            {
                                startMatchDate = DateTime.Parse(startMatch.Value);
                            }

                            // A skipped start leaves its new row in eventDetailsRow for the next
                            // end line to reuse.
                            if ((DateTimeOffset)startMatchDate < clearDateTime) continue;

                            var startValueMatch = Regex.Match(line, lfe.StartMatch.MatchValue);

                            string matchValue;

                            if (!string.IsNullOrWhiteSpace(lfe.StartMatch.MatchValueGroups))
                            {
                                matchValue = GetValueFromGroups(lfe.StartMatch, startValueMatch);
                            }
                            else
                            {
                                matchValue = startValueMatch.Value;
                            }

                            eventDetailsRow.Value = matchValue;


                            // A repeated open value yields an error row that shows the earlier
                            // start, and that start is closed. The new start line is not recorded,
                            // so its end line later finds no open entry.
                            if (valueDateLocationList.ContainsKey(matchValue))
                            {
                                eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                                eventDetailsRow.LogText =
                                    (String.Format(
                                                   "Found no ending match for value '{0}' on line: {1} in file: '{2}'",
                                                   matchValue, lineNumber, logFile.Name));
                                eventDetailsRow.StartMatchLine = valueDateLocationList[matchValue].Line;
                                eventDetailsRow.StartMatchFilename = valueDateLocationList[matchValue].Filename;
                                eventDetailsRow.StartMatchLineNumber = valueDateLocationList[matchValue].LineNumber.ToString();
                                eventDetailsRow.DateTime = valueDateLocationList[matchValue].DateTime;
                                // Time is the start time formatted through
                                // SourceHelper.GetFormattedFileTime with settingsModel.
                                eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDateLocationList[matchValue].DateTime, true);
                                events.Add(eventDetailsRow);
                                eventDetailsRow = null;
                                
                                valueDateLocationList.Remove(matchValue);
                            }
                            else
                            {

                                var valueDate = new ValueDateLocationEventDetails
                                                    {
                                                        DateTime = startMatchDate,
                                                        Filename = logFile.Name,
                                                        LineNumber = lineNumber,
                                                        Line = line
                                                    };

                                valueDateLocationList.Add(matchValue, valueDate);

                                // Always ends holding the newest start for the value, whether or
                                // not one was stored before.
                                if(!valueDateLocationListAlreadyHandled.ContainsKey(matchValue))
                                {
                                    valueDateLocationListAlreadyHandled.Add(matchValue, valueDate);
                                }
                                else
                                {
                                    valueDateLocationListAlreadyHandled[matchValue] = valueDate;
                                }
                            
                                if (!string.IsNullOrWhiteSpace(lfe.StartMatch.ErrorIfOnLine))
                                {
                                    var startMatchError = Regex.Match(line, lfe.StartMatch.ErrorIfOnLine);

                                    // A forbidden pattern on the start line reports the start and
                                    // closes it at once, so it is not also reported as overdue
                                    // later.
                                    if (startMatchError.Success)
                                    {
                                        eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                                        eventDetailsRow.LogText =
                                            String.Format(
                                                          "Found a value '{0}' in start match which is not allowed, line: {1} in file: '{2}'",
                                                          startMatchError.Value, lineNumber, logFile.Name);
                                        eventDetailsRow.StartMatchLineNumber = valueDateLocationList[matchValue].LineNumber.ToString();
                                        eventDetailsRow.StartMatchFilename = valueDateLocationList[matchValue].Filename;
                                        eventDetailsRow.StartMatchLine = valueDateLocationList[matchValue].Line;
                                        eventDetailsRow.DateTime = valueDateLocationList[matchValue].DateTime;
                                        eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDateLocationList[matchValue].DateTime, true);
                                        events.Add(eventDetailsRow);
                                        valueDateLocationList.Remove(matchValue);
                                        eventDetailsRow = null;
                                    }
                                }
                            }
                        }
                        else if (Regex.IsMatch(line, lfe.EndMatch.LineContains))
                        {
                            // Reuses the pending row from the last start line when there is one;
                            // otherwise makes a new row.
                            if (eventDetailsRow == null)
                            {
                                eventDetailsRow = new LogFileEventsDetailsRowViewModel();
                            }

                            var endMatch = Regex.Match(line, lfe.EndMatch.MatchDate);

                            var endMatchDate = DateTime.MinValue;

                            if (!string.IsNullOrWhiteSpace(lfe.EndMatch.MatchDateGroups))
                            {
                                endMatchDate = GetDateFromGroups(lfe.EndMatch, endMatch);
                                if (endMatchDate == DateTime.MinValue)
                                {
                                    eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                                    eventDetailsRow.LogText = String.Format("Found no end date match on line: {0} in file: '{1}'", lineNumber, logFile.Name);
                                    eventDetailsRow.EndMatchFilename = logFile.Name;
                                    eventDetailsRow.EndMatchLineNumber = lineNumber.ToString();
                                    eventDetailsRow.EndMatchLine = line;
                                    events.Add(eventDetailsRow);
                                    eventDetailsRow = null;
                                    // When date groups do not match, an error row is added and the
                                    // line is skipped.
                                    continue;
                                }
                            }
                            else
                            {
                                endMatchDate = DateTime.Parse(endMatch.Value);
                            }
                        
                            // A skipped end keeps the row in eventDetailsRow for the next start or
                            // end line.
                            if ((DateTimeOffset)endMatchDate < clearDateTime) continue;

                            var endValueMatch = Regex.Match(line, lfe.EndMatch.MatchValue);

                            string matchValue;

                            if (!string.IsNullOrWhiteSpace(lfe.EndMatch.MatchValueGroups))
                            {
                                matchValue = GetValueFromGroups(lfe.EndMatch, endValueMatch);
                            }
                            else
                            {
                                matchValue = endValueMatch.Value;
                            }

                            eventDetailsRow.Value = matchValue;


                            // An end line with a forbidden pattern is reported with the open start
                            // or, if that is closed, the last recorded start for the value. With
                            // neither, no row is added. The open start, if any, is closed.
                            if (!string.IsNullOrWhiteSpace(lfe.EndMatch.ErrorIfOnLine))
                            {
                                var endMatchError = Regex.Match(line, lfe.EndMatch.ErrorIfOnLine);
                                if (endMatchError.Success)
                                {
                                    eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                                    eventDetailsRow.LogText =
                                        String.Format(
                                                      "Found '{0}' for value '{1}' in end match which is not allowed, line: {2} in file: '{3}'",
                                                      endMatchError.Value, matchValue, lineNumber, logFile.Name);

                                    ValueDateLocationEventDetails valueDateLocation = null;

                                    if(valueDateLocationList.ContainsKey(matchValue))
                                    {
                                        valueDateLocation = valueDateLocationList[matchValue];
                                    }
                                    else
                                    {
                                        if (valueDateLocationListAlreadyHandled.ContainsKey(matchValue))
                                        {
                                            valueDateLocation = valueDateLocationListAlreadyHandled[matchValue];    
                                        }
                                    }

                                    if (valueDateLocation != null)
                                    {
                                        eventDetailsRow.StartMatchFilename = valueDateLocation.Filename;
                                        eventDetailsRow.StartMatchLineNumber = valueDateLocation.LineNumber.ToString();
                                        eventDetailsRow.StartMatchLine = valueDateLocation.Line;
                                        eventDetailsRow.DateTime = valueDateLocation.DateTime;
                                        eventDetailsRow.EndMatchFilename = logFile.Name;
                                        eventDetailsRow.EndMatchLineNumber = lineNumber.ToString();
                                        eventDetailsRow.EndMatchLine = line;
                                        eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDateLocation.DateTime, true);
                                        events.Add(eventDetailsRow);
                                        valueDateLocationList.Remove(matchValue);
                                    }
                                    eventDetailsRow = null;
                                    continue;
                                }
                            }

                            // Uses the same thresholds as the status check, error before warning.
                            // Overtime is the full end-minus-start duration, not the excess over
                            // the limit. Example: start 10:00:00 and end 10:06:00 with
                            // ErrorTimeSpan 00:05:00 give an error row with six minutes of
                            // Overtime.
                            if (valueDateLocationList.ContainsKey(matchValue))
                            {
                                if (valueDateLocationList[matchValue].DateTime.Add(TimeSpan.Parse(lfe.ErrorTimeSpan)) < endMatchDate)
                                {
                                    eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                                    eventDetailsRow.LogText =
                                        String.Format(
                                                      "The operation with value '{0}' took longer than the allowed threshold, start on line: {1} in file: '{2}', end on line: {3} in file: '{4}'",
                                                      matchValue, valueDateLocationList[matchValue].LineNumber,
                                                      valueDateLocationList[matchValue].Filename, lineNumber,
                                                      logFile.Name);
                                    eventDetailsRow.StartMatchFilename = valueDateLocationList[matchValue].Filename;
                                    eventDetailsRow.StartMatchLineNumber = valueDateLocationList[matchValue].LineNumber.ToString();
                                    eventDetailsRow.StartMatchLine = valueDateLocationList[matchValue].Line;
                                    eventDetailsRow.DateTime = valueDateLocationList[matchValue].DateTime;
                                    eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDateLocationList[matchValue].DateTime, true);
                                    eventDetailsRow.EndMatchFilename = logFile.Name;
                                    eventDetailsRow.EndMatchLineNumber = lineNumber.ToString();
                                    eventDetailsRow.EndMatchLine = line;
                                    eventDetailsRow.Overtime = SourceHelper.TimeSpanToReadableString(endMatchDate.Subtract(valueDateLocationList[matchValue].DateTime));
                                    events.Add(eventDetailsRow);
                                    valueDateLocationList.Remove(matchValue);
                                    eventDetailsRow = null;
                                }
                                else if (valueDateLocationList[matchValue].DateTime.Add(TimeSpan.Parse(lfe.WarningTimeSpan)) <
                                    endMatchDate)
                                {
                                    eventDetailsRow.StatusCode = ResourceStatusCode.Warning;
                                    eventDetailsRow.LogText =
                                        String.Format(
                                                      "The operation with value '{0}' took longer than the allowed threshold, start on line: {1} in file: '{2}', end on line: {3} in file: '{4}'",
                                                      matchValue, valueDateLocationList[matchValue].LineNumber,
                                                      valueDateLocationList[matchValue].Filename, lineNumber,
                                                      logFile.Name);
                                    eventDetailsRow.StartMatchFilename = valueDateLocationList[matchValue].Filename;
                                    eventDetailsRow.StartMatchLineNumber = valueDateLocationList[matchValue].LineNumber.ToString();
                                    eventDetailsRow.StartMatchLine = valueDateLocationList[matchValue].Line;
                                    eventDetailsRow.DateTime = valueDateLocationList[matchValue].DateTime;
                                    eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDateLocationList[matchValue].DateTime, true);
                                    eventDetailsRow.EndMatchFilename = logFile.Name;
                                    eventDetailsRow.EndMatchLineNumber = lineNumber.ToString();
                                    eventDetailsRow.EndMatchLine = line;
                                    eventDetailsRow.Overtime = SourceHelper.TimeSpanToReadableString(endMatchDate.Subtract(valueDateLocationList[matchValue].DateTime));
                                    events.Add(eventDetailsRow);
                                    valueDateLocationList.Remove(matchValue);
                                    eventDetailsRow = null;
                                }
                                else valueDateLocationList.Remove(matchValue);
                            }
                        }
                    }
                }
            }

            // Unlike the status check, every open start past a limit is reported, as an error or a
            // warning, against the current local time. Overtime here is the time elapsed since the
            // start.
            if (valueDateLocationList.Count > 0)
            {
                var now = DateTime.Now;
                foreach (var valueDatePair in valueDateLocationList)
                {
                    if (valueDatePair.Value.DateTime.Add(TimeSpan.Parse(lfe.ErrorTimeSpan)) < now)
                    {
                        eventDetailsRow = new LogFileEventsDetailsRowViewModel();
                        eventDetailsRow.StatusCode = ResourceStatusCode.Error;
                        eventDetailsRow.LogText =
                            (String.Format(
                                           "The operation with value '{0}' took longer than the allowed threshold, and was not found in any of the searched file(s), start on line: {1} in file: '{2}'",
                                           valueDatePair.Key, valueDatePair.Value.LineNumber,
                                           valueDatePair.Value.Filename));
                        eventDetailsRow.Value = valueDatePair.Key;
                        eventDetailsRow.StartMatchLineNumber = valueDatePair.Value.LineNumber.ToString();
                        eventDetailsRow.StartMatchFilename = valueDatePair.Value.Filename;
                        eventDetailsRow.StartMatchLine = valueDatePair.Value.Line;
                        eventDetailsRow.DateTime = valueDatePair.Value.DateTime;
                        eventDetailsRow.Overtime = SourceHelper.TimeSpanToReadableString(now.Subtract(valueDatePair.Value.DateTime));
                        eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDatePair.Value.DateTime, true);
                        events.Add(eventDetailsRow);
                    }
                    else if (valueDatePair.Value.DateTime.Add(TimeSpan.Parse(lfe.WarningTimeSpan)) < now)
                    {
                        eventDetailsRow = new LogFileEventsDetailsRowViewModel();
                        eventDetailsRow.StatusCode = ResourceStatusCode.Warning;
                        eventDetailsRow.LogText =
                            (String.Format(
                                           "The operation with value '{0}' took longer than the allowed threshold, and was not found in any of the searched file(s), start on line: {1} in file: '{2}'",
                                           valueDatePair.Key, valueDatePair.Value.LineNumber,
                                           valueDatePair.Value.Filename));
                        eventDetailsRow.Value = valueDatePair.Key;
                        eventDetailsRow.StartMatchLineNumber = valueDatePair.Value.LineNumber.ToString();
                        eventDetailsRow.StartMatchFilename = valueDatePair.Value.Filename;
                        eventDetailsRow.StartMatchLine = valueDatePair.Value.Line;
                        eventDetailsRow.DateTime = valueDatePair.Value.DateTime;
                        eventDetailsRow.Overtime = SourceHelper.TimeSpanToReadableString(now.Subtract(valueDatePair.Value.DateTime));
                        eventDetailsRow.Time = SourceHelper.GetFormattedFileTime(settingsModel, valueDatePair.Value.DateTime, true);
                        events.Add(eventDetailsRow);
                    }
                }
            }

            // This ordering only builds the full list whose count sets the totals; the page is cut
            // from the re-sort below.
            logFileEventsDetailsViewModel.Events = events.OrderBy(e => e.StatusCode).ToList() ;
            logFileEventsDetailsViewModel.Pagination.TotalNumberOfItemsAvailable = logFileEventsDetailsViewModel.Events.Count;
            logFileEventsDetailsViewModel.Pagination.NumberOfItems = numberOfItems;
            logFileEventsDetailsViewModel.Pagination.Page = page;
            // Example: 23 events with numberOfItems 10 give 3 pages, and page 3 skips 20 and shows
            // the last 3.
            logFileEventsDetailsViewModel.Pagination.NumberOfPages = (int)Math.Ceiling(((double)logFileEventsDetailsViewModel.Events.Count / numberOfItems));
            // Within the list, higher StatusCode values come first, then earlier start time, then
            // value, before the 1-based page is taken.
            logFileEventsDetailsViewModel.Events =
                logFileEventsDetailsViewModel.Events.OrderByDescending(e => e.StatusCode).ThenBy(f => f.DateTime).ThenBy(e => e.Value).Skip(numberOfItems * (page - 1)).Take(
                    numberOfItems).ToList();

            logFileEventsDetailsViewModel.Pagination.ShowingNumberOfItems = logFileEventsDetailsViewModel.Events.Count;
            logFileEventsDetailsViewModel.Pagination.Pages = SourceHelper.PageGeneration(page, logFileEventsDetailsViewModel.Pagination.NumberOfPages);

            // Index runs from 0 within the returned page, not across all events.
            int i = 0;
            logFileEventsDetailsViewModel.Events.ForEach(e => e.Index = i++);
            
            return logFileEventsDetailsViewModel;
        }

        /// <summary>
        /// Returns one file from the configured folder, gzip-compressed in memory. identifier is a
        /// path that must resolve inside lfe.Folder.
        /// </summary>
        internal static Transfer GetFile(SettingsModel settingsModel, string resourceName, int applicationId, string identifier)
        {
            var lfe = GetLogFileEvent(settingsModel, resourceName, applicationId);
            
            var transfer = new Transfer();

            transfer.ContentType = "application/octet-stream";
            transfer.Format = FileFormat.Compressed;


            // An empty folder setting means the working directory. The trailing separator makes a
            // sibling folder whose name only begins with the same text, such as logs2 beside logs,
            // fail the prefix test.
            var folderPath = Path.GetFullPath(string.IsNullOrEmpty(lfe.Folder) ? "." : lfe.Folder);
            if (!folderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folderPath += Path.DirectorySeparatorChar;

            // A relative identifier resolves against the process working directory, not against
            // the configured folder.
            var filePath = Path.GetFullPath(identifier);

            // The prefix comparison ignores case. A path outside the folder raises
            // FileNotFoundException.
            if (!filePath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
                throw new FileNotFoundException("WRONG PATH!");


            var file = new FileInfo(filePath);
            transfer.Name = file.Name;

            using (var tempStream = new MemoryStream())
               {
                // The GZipStream must be disposed before ToArray so the gzip trailer is written.
                // Disposing it also closes tempStream, and MemoryStream.ToArray still works on a
                // closed stream.
                using (var compressionStream = new System.IO.Compression.GZipStream(tempStream, System.IO.Compression.CompressionMode.Compress))
                   {
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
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
                   }

                var resultBytes = tempStream.ToArray();
                // Size is the compressed length, not the original file length.
                transfer.Size = resultBytes.Length;
                transfer.Content = resultBytes;
               }
            return transfer;
        }

        /// <summary>
        /// Packs every file GetLogFiles(LogFileEvent) selects into a zip archive, then
        /// gzip-compresses that archive into the transfer content.
        /// </summary>
        internal static Transfer GetAllFilesAsZip(SettingsModel settingsModel, string resourceName, int applicationId, string identifier)
        {
            var lfe = GetLogFileEvent(settingsModel, resourceName, applicationId);

            var transfer = new Transfer();

            transfer.ContentType = "application/octet-stream";
            transfer.Format = FileFormat.Compressed;

            var fileList = GetLogFiles(lfe);

            // A new GUID names each download, so the name does not depend on the files included.
            transfer.Name = Guid.NewGuid().ToString() + ".zip";

            using (var tempStream = new MemoryStream())
            {
                using (var compressionStream = new System.IO.Compression.GZipStream(tempStream, System.IO.Compression.CompressionMode.Compress))
                {
                    // MessagePackageStream returns the whole archive as a MemoryStream positioned
                    // at 0, and this using owns and disposes it.
                    using (var fileStream = MessagePackageStream(fileList))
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
                }

                var resultBytes = tempStream.ToArray();
                transfer.Size = resultBytes.Length;
                transfer.Content = resultBytes;
            }
            return transfer;
        }

        ///<summary>
        /// This method will produce a zip file package of the given log files
        ///</summary>
        ///<param name="fileList"></param>
        /// <returns></returns>
        private static Stream MessagePackageStream(List<FileInfo> fileList)
        {
            // The whole archive is built in memory, and each file is also buffered in full before
            // it becomes an entry.
            var zipStream = new MemoryStream();

            var outputStream = new ZipOutputStream(zipStream);

            foreach (var fileinfo in fileList)
            {
                var tempStream = new MemoryStream();

                using (var fileStream = new FileStream(fileinfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    try
                    {
                        CopyTo(fileStream, tempStream);
                    }
                    finally
                    {
                        fileStream.Close();
                    }
                }

                // Rewound so that the copy into the entry starts from the first byte of the
                // buffered file.
                tempStream.Position = 0;

                // Entry names are bare file names without folders, and each entry's time is the
                // file's local last write time.
                var entry = new ZipEntry(fileinfo.Name) { DateTime = fileinfo.LastWriteTime };
                 
                outputStream.PutNextEntry(entry);

                // Writes the buffered bytes into the current entry through a 4096-byte copy
                // buffer; CloseEntry then finishes that entry before the next one starts.
                ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(tempStream, outputStream, new byte[4096]);
                outputStream.CloseEntry();
            }

            // With IsStreamOwner false, Close writes the zip central directory without closing
            // zipStream, which is then rewound for the caller to read.
            outputStream.IsStreamOwner = false;
            outputStream.Close();

            zipStream.Position = 0;

            return zipStream;
        }

        /// <summary>
        /// Lists the files GetLogFiles(LogFileEvent) selects as one page of rows with formatted
        /// time and size.
        /// </summary>
        internal static ShowLogFilesViewModel GetLogFiles(SettingsModel settingsModel, string resourceName, int applicationId, int numberOfItems, int page)
        {

            var lfe = GetLogFileEvent(settingsModel, resourceName, applicationId);

            var showLogFilesViewModel = new ShowLogFilesViewModel {Name = lfe.Name, Sort = Order.DESC};

            var files = GetLogFiles(lfe);

            // Totals are taken from the selected file count before any row is built.
            showLogFilesViewModel.Pagination.TotalNumberOfItemsAvailable = files.Count;
            showLogFilesViewModel.Pagination.NumberOfItems = numberOfItems;
            showLogFilesViewModel.Pagination.Page = page;
            // Example: 51 files at 25 per page give 3 pages.
            showLogFilesViewModel.Pagination.NumberOfPages = (int)Math.Ceiling(((double)files.Count / numberOfItems));


            foreach (var file in files)
            {
                // A file gets a row only when Filter is blank or matches its name with the same
                // options used during selection.
                if(!string.IsNullOrWhiteSpace(lfe.Filter) && !Regex.IsMatch(file.Name, lfe.Filter, RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase)) continue;

                showLogFilesViewModel.Files.Add(
                                                new ShowLogFilesRowViewModel
                                                    {
                                                        Name = file.Name,
                                                        FullPath = file.FullName,
                                                        Time = SourceHelper.GetFormattedFileTime(settingsModel, file.LastWriteTime, true),
                                                        DateTime = file.LastWriteTime,
                                                        Size = SourceHelper.ConvertBytesToHigher(file.Length)
                                                    });
            }

            // Rows are sorted by local write time, oldest first, and then the 1-based page is
            // taken. Example: page 2 with numberOfItems 25 shows files 26 to 50.
            showLogFilesViewModel.Files = showLogFilesViewModel.Files.OrderBy(f => f.DateTime).Skip(numberOfItems * (page - 1)).Take(numberOfItems)
                .ToList();

            showLogFilesViewModel.Pagination.ShowingNumberOfItems = showLogFilesViewModel.Files.Count;
            showLogFilesViewModel.Pagination.Pages = SourceHelper.PageGeneration(page, showLogFilesViewModel.Pagination.NumberOfPages);

            return showLogFilesViewModel;
        }

        internal static LogFileEvent GetLogFileEvent(SettingsModel settingsModel, string resourceName,
                                                     int applicationId)
        {
            LogFileEvent lfe;
            // An applicationId of zero or less matches only events with ApplicationId 0. Names are
            // compared ordinally and case-sensitively, the first match wins, and null is returned
            // when nothing matches.
            if (applicationId <= 0)
            {
                lfe = settingsModel.LogFileEvents.FirstOrDefault(
                                                                 l =>
                                                                 l.Name == resourceName && l.ApplicationId == 0);
            }
            else
            {
                lfe = settingsModel.LogFileEvents.FirstOrDefault(
                                                                 l =>
                                                                 l.Name == resourceName &&
                                                                 l.ApplicationId == applicationId);
            }
            return lfe;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0. dest is neither flushed nor closed
        /// here; the callers' using blocks do that.
        /// </summary>
        private static void CopyTo(Stream src, Stream dest)
        {
            var bytes = new byte[4096];

            int cnt;

            while((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }
    }
}
