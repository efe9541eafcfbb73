/*
 * Turns stored user-login data for one Dynamics CRM instance into monitoring outputs: a status
 * resource, per-day login grid rows, an hourly bar dataset, a paged inactive-user grid and a
 * gzip-compressed CSV file. The resource, grid and CSV methods load users with their last logon
 * through SystemUsersDataAccess.Select_ActionLastLogin, using the monitor agent connection string.
 * They match those users against crm.InactiveUserSpecifics with IUsername_Comparer, then rate each
 * remaining user. The rating compares the last logon with error and warning thresholds: the
 * current UTC time, cut to the whole minute, minus InactiveUserOptions.ErrorTimeSpan or
 * WarningTimeSpan. IsLogonOld is the shared comparison, and ConvertInactiveToCSV hands its text to
 * GetCsvFile, which compresses it through CopyTo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel.Security;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Settings.Interfaces;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.Database;
using CYNOVIK.MonitorAgent.DynamicsCRM.Models.ViewModels;
using VALRITO.Libraries.Common.Generic;
using CsvHelper;
using System.Globalization;
using VALRITO.Models.Generic.File;
using CYNOVIK.MonitorAgent.DynamicsCRM;
using System.IO.Compression;
using VALRITO.Models.Generic.Mustache.ViewModels;
using VALRITO.Libraries.Common.Mustache;
using VALRITO.Models.Generic.Metrics.DataSet;

namespace CYNOVIK.MonitorAgent.DynamicsCRM.Helpers
{
    public static class AuditHelper
    {
        /// <summary>
        /// Builds one "User access" resource that starts as Ok. It becomes Critical when a
        /// login-audit error is recorded and is less than an hour old. Otherwise, when
        /// inactive-user checks are enabled, it becomes Warning or Error from the users who are not
        /// ignored; with checks disabled it stays Ok with no log text.
        /// </summary>
        internal static CYNOVIK.Libraries.Contracts.DataContracts.Resource ConvertToResource(ref CYNOVIK.MonitorAgent.DynamicsCRM.Models.ExtendedServiceSettings _settings, CYNOVIK.MonitorAgent.DynamicsCRM.Models.DynamicsCRMObject crm)
        {
            CYNOVIK.Libraries.Contracts.DataContracts.Resource _resource = new CYNOVIK.Libraries.Contracts.DataContracts.Resource()
            {
                Name = "User access", // mandatory
                CategoryId = CYNOVIK.MonitorAgent.DynamicsCRM.Models.DynamicsCRMCategories.Audit, // mandatory
                StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Ok,
                ApplicationId = crm.ApplicationId, // mandatory
                Description = "Subsequent access by users to MS Dynamics CRM may not be logged for the next 4 hours from a previous log post"
            };

            // The user list is queried before the error check, so the database is read on every
            // call, including the Critical path that never uses it.
            var _systemUsersDataAccess = new CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data.SystemUsersDataAccess(_settings.MonitorAgentConnectionString);
            List<DbSystemUser> list = _systemUsersDataAccess.Select_ActionLastLogin(crm.DynamicsInstance);

            // A null error, or one older than one hour, counts as healthy. Example: error at 10:00
            // gives 11:00; at 10:30 that is not earlier than now, so the result is Critical; at
            // 11:05 the normal checks run.
            if (crm.AuditLogUserLoginsError == null || crm.AuditLogUserLoginsError.UtcDateTime.Add(TimeSpan.FromHours(1)) < DateTime.UtcNow)
            {
                if (crm.InactiveUserOptions != null && crm.InactiveUserOptions.Enabled)
                {
                    // Set to empty so a resource whose users all pass still carries a log text
                    // rather than none.
                    _resource.LogText = "";

                    // mark: User audit adjust
                    DateTimeOffset _now = DateTimeOffset.UtcNow;
                    // strip of seconds and milliseconds
                    _now = new DateTimeOffset(_now.Year, _now.Month, _now.Day, _now.Hour, _now.Minute, 0, new TimeSpan(0,0,0));

                    // Thresholds are fixed points in time. Example: now 12:34 and ErrorTimeSpan of
                    // 30 days give 12:34 thirty days earlier; a logon at or before it is an error.
                    DateTimeOffset _errorLogonSpan = _now.Subtract(crm.InactiveUserOptions.ErrorTimeSpan);
                    DateTimeOffset _warningLogonSpan = _now.Subtract(crm.InactiveUserOptions.WarningTimeSpan);

                    ResourceStatusCode _inactiveUsersStatusCode = ResourceStatusCode.Ok;

                    // Except drops every user that matches an ignored entry under
                    // IUsername_Comparer. It also yields users that the comparer treats as equal
                    // only once.
                    foreach (DbSystemUser _user in list.Except(crm.InactiveUserSpecifics, new IUsername_Comparer()))
                    {
                        if (_user.LastLogon != null)
                        {
                            if (IsLogonOld(_user.LastLogon.Value, _errorLogonSpan))
                            {
                                // write Error resource
                                _inactiveUsersStatusCode = ResourceStatusCode.Error;
                                // Error is the worst level, so the scan stops at the first one. A
                                // Warning does not stop it, so a later user can still raise the
                                // result to Error.
                                break;
                            }
                            else if (IsLogonOld(_user.LastLogon.Value, _warningLogonSpan))
                            {
                                _inactiveUsersStatusCode = ResourceStatusCode.Warning;
                            }
                        }
                        else
                        {
                            // A user with no recorded logon is an Error at once here, whatever its
                            // creation date; the paged grid treats recently created users
                            // differently.
                            _inactiveUsersStatusCode = ResourceStatusCode.Error;
                            break;
                        }
                    }

                    // When every user passed, LogText stays empty and the status stays Ok.
                    if (_inactiveUsersStatusCode != ResourceStatusCode.Ok)
                    {
                        
                        if (_inactiveUsersStatusCode == ResourceStatusCode.Warning)
                        {
                            _resource.LogText = "Warning inactive users found, you might be able to optimize license usage";
                        }
                        else if (_inactiveUsersStatusCode == ResourceStatusCode.Error)
                        {
                            _resource.LogText = "Error inactive users found, you might be able to optimize license usage";
                        }

                        _resource.StatusCode = _inactiveUsersStatusCode;
                    }
                }

            }
            else
            {
                _resource.StatusCode = CYNOVIK.Libraries.Contracts.DataContracts.ResourceStatusCode.Critical;
                
                
                // The inner message is shown only when the exception type is exactly
                // MessageSecurityException, not a subclass, and an inner exception exists; every
                // other failure gets the generic text.
                if (crm.AuditLogUserLoginsError != null && crm.AuditLogUserLoginsError.Exception.GetType() == typeof(MessageSecurityException) && crm.AuditLogUserLoginsError.Exception.InnerException != null)
                {
                    // mark: Logon error 403 forbidden, propagate user logon, password or domain errors
                    _resource.LogText = $"The Monitor Agent could not logon and get user access information from Dynamics CRM. Check the Organization Uri and credentials for instance with name '{crm.Name}'.\r\nError : '{crm.AuditLogUserLoginsError.Exception.InnerException.Message}', see diagnostic log for more information";
                }
                else
                {
                    _resource.LogText = "The Monitor Agent could not logon and get user access information from Dynamics CRM, see diagnostic log for more information";
                }

            }

            return _resource;
        }

        /// <summary>
        /// Groups logins by the local calendar date of CreatedOn, newest date first, then by
        /// SystemUserId in ascending order. Each user on each day yields one row holding counts in
        /// twelve two-hour buckets. LocalDateTime means the server's time zone decides both the day
        /// and the bucket.
        /// </summary>
        internal static List<UserLoginRowViewModel> ConvertToGrid(ref CYNOVIK.MonitorAgent.DynamicsCRM.Models.ExtendedServiceSettings _settings, List<DbSystemUserAudit> userLogins)
        {
            List<UserLoginRowViewModel> _list = new List<UserLoginRowViewModel>();
            // MinValue never equals a real group key, so the first row of the first date always
            // gets its label.
            DateTime _previousDate = DateTime.MinValue;

            foreach (var entry in userLogins.GroupBy(u => u.CreatedOn.LocalDateTime.Date).OrderByDescending(k => k.Key))
            {
                foreach (var user in entry.GroupBy(l => l.SystemUser.SystemUserId).OrderBy(k => k.Key))
                {
                    UserLoginRowViewModel _row = new UserLoginRowViewModel();

                    // SDate is filled only on the first row of each date. Example: two users on
                    // the same day give a label on the first row and none on the second.
                    if (_previousDate != entry.Key)
                    {
                        _row.SDate = entry.Key.ToFormatedShortDate(_settings.CultureInfo);
                        _previousDate = entry.Key;
                    }

                    _row.Date = entry.Key;
                    // Every member of this group shares one SystemUserId, so the first entry's
                    // full name stands for the whole row.
                    _row.FullName = user.First().SystemUser.FullName;
                    // Buckets are half-open ranges, so each login is counted exactly once: H00
                    // covers [00:00, 02:00) and H22 covers [22:00, midnight). Example: a login at
                    // 09:15 counts in H08.
                    _row.H00 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(2, 0, 0)));
                    _row.H02 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(2, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(4, 0, 0)));
                    _row.H04 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(4, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(6, 0, 0)));
                    _row.H06 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(6, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(8, 0, 0)));
                    _row.H08 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(8, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(10, 0, 0)));
                    _row.H10 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(10, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(12, 0, 0)));
                    _row.H12 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(12, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(14, 0, 0)));
                    _row.H14 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(14, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(16, 0, 0)));
                    _row.H16 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(16, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(18, 0, 0)));
                    _row.H18 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(18, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(20, 0, 0)));
                    _row.H20 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(20, 0, 0)) && l.CreatedOn.LocalDateTime.TimeOfDay < (new TimeSpan(22, 0, 0)));
                    _row.H22 = user.Count(l => l.CreatedOn.LocalDateTime.TimeOfDay >= (new TimeSpan(22, 0, 0)));

                    _list.Add(_row);
                }
            }

            return _list;
        }

        /// <summary>
        /// Returns 24 counts, where index i holds the entries whose Changed time of day falls in
        /// [i:00, i+1:00). The label is a fixed string and the settings argument is not read.
        /// </summary>
        internal static VALRITO.Models.Generic.Metrics.DataSet.BarIntDataSet ConvertToBarIntDataSet(ref CYNOVIK.MonitorAgent.DynamicsCRM.Models.ExtendedServiceSettings _settings, List<DbSystemUserAudit> auditLogUserLogins)
        {
            VALRITO.Models.Generic.Metrics.DataSet.BarIntDataSet _data = new VALRITO.Models.Generic.Metrics.DataSet.BarIntDataSet();
            _data.label = string.Format("Hej");
            _data.data = new List<int>();

            for (int i = 0; i < 24; i++)
            {
                int _next = i + 1;

                // Count runs at once within each iteration, so the lambda sees the current i. For
                // i = 23 the upper bound is TimeSpan(24,0,0), one whole day, which every time of
                // day is below, so 23:xx entries are included.
                _data.data.Add(auditLogUserLogins
                    .Count(l => 
                        l.Changed.TimeOfDay >= (new TimeSpan(i, 0, 0)) && l.Changed.TimeOfDay < (new TimeSpan(_next, 0, 0))
                    )
                );
            }

            return _data;
        }

        /// <summary>
        /// Rates every user, ignored ones included, and returns one page of rows while setting
        /// paginationViewModel to the full count. It reads InactiveUserOptions with no null check,
        /// so callers must supply it.
        /// </summary>
        internal static List<UserInactiveRowViewModel> ConvertInactiveToGrid(ref CYNOVIK.MonitorAgent.DynamicsCRM.Models.ExtendedServiceSettings _settings, DynamicsCRMObject crm, out PaginationViewModel paginationViewModel, int page, int numberOfItems)
        {
            List<UserInactiveRowViewModel> _list = new List<UserInactiveRowViewModel>();

            // Cutting now to the minute keeps both thresholds and the "time since" values at
            // minute precision within one call.
            DateTimeOffset _now = DateTimeOffset.UtcNow;
            // strip of seconds and milliseconds
            _now = new DateTimeOffset(_now.Year, _now.Month, _now.Day, _now.Hour, _now.Minute, 0, new TimeSpan(0, 0, 0));

            DateTimeOffset _errorLogonSpan = _now.Subtract(crm.InactiveUserOptions.ErrorTimeSpan);
            DateTimeOffset _warningLogonSpan = _now.Subtract(crm.InactiveUserOptions.WarningTimeSpan);

            // used when checking if any of the inactive users are ignored users
            var _ignoredUsersComparer = new IUsername_Comparer();

            var _systemUsersDataAccess = new CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data.SystemUsersDataAccess(_settings.MonitorAgentConnectionString);
            List<DbSystemUser> users = _systemUsersDataAccess.Select_ActionLastLogin(crm.DynamicsInstance);
            // false sorts before true, so ignored users come last. Within each part, users with no
            // logon (null) come first, then the oldest logons, then creation date and full name.
            foreach (DbSystemUser user in users
                .OrderBy(u => crm.InactiveUserSpecifics.Contains(u, _ignoredUsersComparer))
                .ThenBy(u => u.LastLogon)
                .ThenBy(u => u.CreatedOn)
                .ThenBy(u => u.FullName))
            {
                ResourceStatusCode _status = ResourceStatusCode.Ok;
                var _time = string.Empty;

                // Ignored users keep Ok and an empty time, so they never show as warnings or
                // errors.
                if (crm.InactiveUserSpecifics.Contains(user, _ignoredUsersComparer))
                {
                    // the user is in the ignore list, leave status as Ok and time empty, no warning or error will be presented for this user
                }
                else
                {
                    if (user.LastLogon != null)
                    {
                        // has logon entry

                        if (IsLogonOld((DateTimeOffset)user.LastLogon, _errorLogonSpan))
                        {
                            _status = ResourceStatusCode.Error;
                        }
                        else if (IsLogonOld((DateTimeOffset)user.LastLogon, _warningLogonSpan))
                        {
                            _status = ResourceStatusCode.Warning;
                        }

                        // Whole seconds are removed from the logon before subtracting. Example:
                        // now 12:34, logon 12:20:45, logon treated as 12:20:00, giving 14 minutes.
                        _time = TimeSpans.ToReadableString(_now.Subtract(((DateTimeOffset)user.LastLogon).AddSeconds(-((DateTimeOffset)user.LastLogon).Second)));
                    }
                    else
                    {
                        // if user was created after warning span then revert to Ok
                        if (IsLogonOld(user.CreatedOn, _warningLogonSpan))
                        {
                            _time = "-";
                            _status = ResourceStatusCode.Error;
                        }
                        else
                        {
                            _time = "*new";
                        }
                    }
                }
                
                _list.Add(new UserInactiveRowViewModel()
                {
                    Username = user.Username,
                    FullName = user.FullName,
                    CreatedOn = user.CreatedOn.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo),
                    LastLogon = user.LastLogon == null ? "N/A" : ((DateTimeOffset)user.LastLogon).LocalDateTime.ToFormatedDateTime(_settings.CultureInfo),
                    StatusCode = _status,
                    Time = _time
                });
            }

            // The total is taken before paging so the pagination model counts every user. Pages
            // are 1-based: page 2 with 10 items skips 10 and takes 10. A page below 1 gives a
            // negative skip, which Skip treats as zero.
            int _totalNumberOfItems = _list.Count;
            _list = _list.Skip(numberOfItems * (page - 1)).Take(numberOfItems).ToList();
            paginationViewModel = new PaginationViewModel(_totalNumberOfItems, page, numberOfItems);
            paginationViewModel.GeneratePages();
            return _list;
        }


        /// <summary>
        /// Writes a header row and then one record per user, with no paging, to CSV text that is
        /// returned as a gzip file named "UserAccess-" plus the instance name. The ratings match
        /// ConvertInactiveToGrid except that a user with no logon is always an Error, and creation
        /// date plays no part in the sort order.
        /// </summary>
        internal static VALRITO.Models.Generic.File.Transfer ConvertInactiveToCSV(ref CYNOVIK.MonitorAgent.DynamicsCRM.Models.ExtendedServiceSettings _settings, DynamicsCRMObject crm, string delimiter)
        {
            DateTimeOffset _now = DateTimeOffset.UtcNow;
            // strip of seconds and milliseconds
            _now = new DateTimeOffset(_now.Year, _now.Month, _now.Day, _now.Hour, _now.Minute, 0, new TimeSpan(0, 0, 0));

            DateTimeOffset _errorLogonSpan = _now.Subtract(crm.InactiveUserOptions.ErrorTimeSpan);
            DateTimeOffset _warningLogonSpan = _now.Subtract(crm.InactiveUserOptions.WarningTimeSpan);

            var _stringWriter = new System.IO.StringWriter();
            using (var csvWriter = new CsvWriter(_stringWriter))
            {
                // The delimiter is set before any field is written so the header uses it too.
                csvWriter.Configuration.Delimiter = delimiter;

                csvWriter.WriteField("StatusCode");
                csvWriter.WriteField("Username");
                csvWriter.WriteField("Full name");
                csvWriter.WriteField("Time since last logon");
                csvWriter.WriteField("Last Logon");
                csvWriter.WriteField("User created");

                // Ends the header so that each user record starts on its own line.
                csvWriter.NextRecord();

                var _systemUsersDataAccess = new CYNOVIK.MonitorAgent.DynamicsCRM.DAL.Data.SystemUsersDataAccess(_settings.MonitorAgentConnectionString);

                List<DbSystemUser> users = _systemUsersDataAccess.Select_ActionLastLogin(crm.DynamicsInstance);

                var comparer = new IUsername_Comparer();
                // Ignored users sort last, and users with no logon sort first within each part,
                // followed by the oldest logons.
                foreach (DbSystemUser user in users
                    .OrderBy(u => crm.InactiveUserSpecifics.Contains(u, comparer))
                    .ThenBy(u => u.LastLogon)
                    .ThenBy(u => u.FullName))
                {
                    ResourceStatusCode _status = ResourceStatusCode.Ok;
                    var _time = string.Empty;
                

                    if (crm.InactiveUserSpecifics.Contains(user, comparer))
                    {
                        // when user is in ignored users list, report as Ok
                    }
                    else
                    { 
                        if (user.LastLogon != null)
                        {
                            // has logon entry

                            if (IsLogonOld((DateTimeOffset)user.LastLogon, _errorLogonSpan))
                            {
                                _status = ResourceStatusCode.Error;
                            }
                            else if (IsLogonOld((DateTimeOffset)user.LastLogon, _warningLogonSpan))
                            {
                                _status = ResourceStatusCode.Warning;
                            }

                            // Seconds are removed from the logon just as in the grid, so the two
                            // outputs show the same "time since last logon".
                            _time = TimeSpans.ToReadableString(_now.Subtract(((DateTimeOffset)user.LastLogon).AddSeconds(-((DateTimeOffset)user.LastLogon).Second)));
                        }
                        else
                        {
                            _time = "-";
                            _status = ResourceStatusCode.Error;
                        }

                    }

                    csvWriter.WriteField(_status);
                    csvWriter.WriteField(user.Username);
                    csvWriter.WriteField(user.FullName);
                    csvWriter.WriteField(_time);
                    csvWriter.WriteField(user.LastLogon == null ? "N/A" : ((DateTimeOffset)user.LastLogon).LocalDateTime.ToFormatedDateTime(_settings.CultureInfo));
                    csvWriter.WriteField(user.CreatedOn.LocalDateTime.ToFormatedDateTime(_settings.CultureInfo));

                    csvWriter.NextRecord();
                }
            }

            // The text is read after the writer's using block has ended, so every record written
            // inside it is included.
            VALRITO.Models.Generic.File.Transfer ft = GetCsvFile(_stringWriter.ToString(), string.Format("UserAccess-{0}.csv", crm.Name));
            return ft;
        }

        /// <summary>
        /// Gzip-compresses the given text into a Transfer. Size is the compressed byte count, not
        /// the length of the text.
        /// </summary>
        internal static VALRITO.Models.Generic.File.Transfer GetCsvFile(string data, string filename)
        {
            var _file = new VALRITO.Models.Generic.File.Transfer();
            _file.ContentType = "text/csv";
            _file.Format = VALRITO.Models.Generic.File.FileFormat.Text;
            _file.Name = filename;            

            using (var memoryStream = new System.IO.MemoryStream())
            {
                // The GZipStream must be disposed before ToArray, because disposing writes the
                // final gzip block and footer. MemoryStream.ToArray still works after the stream
                // has been closed.
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                {
                    CopyTo(data.GenerateStreamFromString(), gzipStream);
                }

                var ms = memoryStream.ToArray();
                _file.Size = ms.Length;
                _file.Content = ms;
            }

            return _file;
        }

        /// <summary>
        /// Copies in 4096-byte chunks until Read returns 0, and writes only cnt bytes each time,
        /// since a read can fill part of the buffer. Neither stream is disposed here.
        /// </summary>
        private static void CopyTo(System.IO.Stream src, System.IO.Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }
        /// <summary>
        /// Returns true when the logon is at or before the allowed date, so an exact match counts
        /// as old. Example: threshold 12:00, logon 12:00, Compare gives 0, result true.
        /// DateTimeOffset comparison uses the UTC instant, so differing offsets do not matter.
        /// </summary>
        private static bool IsLogonOld(DateTimeOffset logonDate, DateTimeOffset allowedDate)
        {
            // parameter 1 less than parameter 2, returns -1
            // parameter 1 equals parameter 2, returns 0
            // parameter 1 greater than parameter 2, returns 1
            if (DateTimeOffset.Compare(logonDate, allowedDate) > 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

       
    }
}
