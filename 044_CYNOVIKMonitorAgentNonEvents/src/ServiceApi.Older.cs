/*
 * Evaluates configured non-event log views and ACK/NAK views, and reports each one as a resource
 * with an Ok, Warning, Error or Unavailable status. Source caches the resource tree that
 * GetResourcesForSource builds. That method reads the settings file and runs TestNonEventView and
 * TestAckNackView. Those search fixed time windows through ViewHelper, and SetResourceStatus
 * compares each count with its min/max thresholds. The Show/Edit/Save handlers that GetActions
 * advertises find a view or interval by parsing the resource names the tests build. They then
 * render an embedded HTML template or rewrite the same JSON settings file that the configuration
 * methods read, save, import and export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using CYNOVIK.Libraries.ServiceApi;
using CYNOVIK.MonitorAgent.NonEvents.Contracts;
using CYNOVIK.MonitorAgent.NonEvents.Helpers;
using CYNOVIK.MonitorAgent.NonEvents.Models;
using CYNOVIK.Libraries.Contracts.DataContracts;
using CYNOVIK.Libraries.Contracts.ServiceContracts;
using CYNOVIK.Libraries.Model.Config;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Common.Time;

using CYNOVIK.Libraries.ServiceApi.Models;
using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;

using VALRITO.Libraries.Common;
using VALRITO.Libraries.Common.Exceptions;
using VALRITO.Libraries.Service.Contracts;
using VALRITO.Models.Generic.Api.Collection_Json;
using VALRITO.Models.Generic.Mustache.Fields;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRITO.Models.Generic.Mustache.Actions;

using VALRITO.Libraries.Common.Extensions;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
using WebUtility = PCLWebUtility.WebUtility;
using Collection_Json_V2 = VALRITO.Models.Generic.Api.Collection_Json;


namespace CYNOVIK.MonitorAgent.NonEvents
{
    /// <summary>
    /// Resource names built in TestNonEventView and GetMonthlyResourceName also act as lookup keys.
    /// GetPartialIntervalFromResourceName and GetMonthlyIntervalFromResourceName parse them back,
    /// so any change to a name format must be matched in its parser.
    /// </summary>
    public class ServiceApi : ServiceApiBase, INonEventContract
    {
        /// <summary>
        /// Chooses the actions by a substring match on filter. The four category labels are tested
        /// in a fixed order and the first match wins, so each call returns exactly two actions or
        /// none. An empty or unmatched filter gives an empty list. Each action Name equals the name
        /// of a public handler method in this class.
        /// </summary>
        public static List<Action> GetActions(string filter = "")
        {
            var actions = new List<Action>();
            var resourceNameField = new Field { Name = "resourceName", FieldType = FieldType.String, Description = "Name of the resource" };
            var categoryNameField = new Field { Name = "categoryName", FieldType = FieldType.String, Description = "Name of the category" };
            var applicationNameField = new Field { Name = "applicationName", FieldType = FieldType.String, Description = "Name of the application" };
            // This one list instance is assigned to every action below, so a change to it shows up
            // on all of them. The three field names match the parameter names that every Show and
            // Edit handler takes.
            List<Field> listOfFields = new List<Field>() { resourceNameField, categoryNameField, applicationNameField };
            // Example: filter "Non Events - Partial Interval" fails this test and the next one
            // matches, returning ShowPartialIntervalStatus and EditPartialInterval.
            if (filter.Contains("Non Events - Full Interval"))
            {
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("A0C6FA14-3E9B-46CE-95FD-B5DE6A2563F2"),
                    Name = "ShowFullIntervalStatus",
                    DisplayName = "Show Full Interval details",
                    Description = "Shows details of the Full Interval",
                    Method = "GET",
                    Fields = listOfFields
                });
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("4C75DE17-61C1-4E7D-9744-C085EADFC1AB"),
                    Name = "EditFullInterval",
                    DisplayName = "Edit Full Interval",
                    Description = "Edit the Full Interval configuration",
                    Method = "GET",
                    Fields = listOfFields
                });
            }
            else if (filter.Contains("Non Events - Partial Interval"))
            {
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("BAA71163-F59D-451D-82C8-C268A3ABF38B"),
                    Name = "ShowPartialIntervalStatus",
                    DisplayName = "Show Partial Interval details",
                    Description = "Shows details of the Partial Interval",
                    Method = "GET",
                    Fields = listOfFields
                });
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("AC84A6DF-1A86-438B-AEE4-A8873DC0BA12"),
                    Name = "EditPartialInterval",
                    DisplayName = "Edit Partial Interval",
                    Description = "Edit the Partial Interval configuration",
                    Method = "GET",
                    Fields = listOfFields
                });
            }
            else if (filter.Contains("Non Events - Monthly Interval"))
            {
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("802C7D93-298A-4514-A8F4-B28891253A52"),
                    Name = "ShowMonthlyIntervalStatus",
                    DisplayName = "Show Monthly Interval details",
                    Description = "Shows details of the Monthly Interval",
                    Method = "GET",
                    Fields = listOfFields
                });
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("A8F22A0D-391F-4399-B600-DF7C972E86E3"),
                    Name = "EditMonthlyInterval",
                    DisplayName = "Edit Monthly Interval",
                    Description = "Edit the Monthly Interval configuration",
                    Method = "GET",
                    Fields = listOfFields
                });
            }
            else if (filter.Contains("Non Events - ACK/NAK"))
            {
                // The description text quotes a count, but the length of the list that
                // ShowMissingAckNaks actually returns is set by MAXNUMBEROFEVENTS there, not by
                // this text.
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("191560A1-7012-4EEF-831D-9535ADAA529E"),
                    Name = "ShowMissingAckNaks",
                    DisplayName = "Show missing ACK/NAKs",
                    Description = "Shows a list of the last 1000 missing ACK/NAKs.",
                    Method = "GET",
                    Fields = listOfFields
                });
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("F0E53737-8D25-4CC9-8F41-4181373ABDA7"),
                    Name = "ShowDelayedAckNaks",
                    DisplayName = "Show delayed ACK/NAKs",
                    Description = "Shows a list of the last 1000 delayed ACK/NAKs.",
                    Method = "GET",
                    Fields = listOfFields
                });
            }
            
            return actions;
        }

        /// <summary>
        /// Finds the view by the raw resourceName, without the URL decoding that EditFullInterval
        /// applies. It counts matching log entries over the view's TimeSpan ending now and returns
        /// one item holding the display name, the count and the whole view model, rendered by the
        /// FullIntervalStatus template.
        /// </summary>
        public Collection_Json_V2.ApiCollection ShowFullIntervalStatus(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                // The settings file is read again on every call rather than cached, so values
                // written by the Save handlers show up on the next request.
                var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
                var nonEventView =
                    settingsFromFile.NonEventViews.Where(nev => nev.Name == resourceName).FirstOrDefault();
                if (nonEventView == null)
                {
                    // An unknown view name returns a 500 response rather than an empty item, so
                    // the template never sees a null view.
                    return Response_InternalServerError("500", "Error", string.Format("Non Event view '{0}' was not found", resourceName));
                }

                // -1 reaches the template whenever the search below throws. Callers can tell
                // "search failed" from a real count of zero.
                long count = -1;
                try
                {
                    var now = DateTime.Now;
                    // Example: a TimeSpan of "1.00:00:00" makes the window run from 24 hours ago
                    // to now. A value TimeSpan.Parse rejects throws here, is logged by the catch
                    // below, and leaves count at -1.
                    var intervalFrom = now.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
                    // Adding a zero TimeSpan leaves intervalTo equal to now. The same pattern is
                    // used by every full-interval window in this class.
                    var intervalTo = now.Add(new TimeSpan(0, 0, 0));
                    // A null credential is passed on when impersonation is off or lacks a user or
                    // password; see GetNetworkCredential.
                    NetworkCredential networkCredential = GetNetworkCredential(nonEventView.Impersonation);
                    // FixUri receives the window bounds and 0 as its last argument.
                    // TestAckNackView passes MaxNumberOfEventsToQuery in that same position
                    // instead.
                    count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI,
                        intervalFrom, intervalTo, 0), networkCredential);
                }
                catch (Exception ex)
                {
                    // The failure is only logged. The response is still built and returned with
                    // Count -1.
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                }

                var data = new
                    {
                        Name = string.Format("Non Event: {0}", nonEventView.Name),
                        Count = count,
                        NonEventView = nonEventView,
                    };

                Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();
                
                collection.Items = new List<Collection_Json_V2.Item>();
                collection.Items.Add(new Collection_Json_V2.Item
                {
                    Data = data
                });
                
                // The template travels with the collection, so the client renders the item with
                // the embedded HTML named here.
                collection.Template = GetTemplate("FullIntervalStatus");

                return Response_Ok(collection);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the embedded resource name from the template name and reads it from the assembly
        /// that holds this class. Example: "FullIntervalStatus" becomes
        /// "IM.MonitorAgent.NonEvents.Templates.FullIntervalStatus.html", so a new template must be
        /// embedded under that prefix.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            return Assemblies.EmbeddedResources.GetTemplate(string.Format("IM.MonitorAgent.NonEvents.Templates.{0}.html", name), System.Reflection.Assembly.GetAssembly(typeof(ServiceApi)));
        }

        /// <summary>
        /// Loads a full-interval view and flattens its settings into form fields for the
        /// FullIntervalEdit template, together with a current count. resourceName is URL-decoded
        /// before the lookup. The decoded name must belong to an existing view, because the result
        /// of the lookup is used without a check.
        /// </summary>
        public Collection_Json_V2.ApiCollection EditFullInterval(string resourceName, string categoryName,
            string applicationName)
        {
            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
            var nonEventView =
                settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(resourceName)).
                    FirstOrDefault();

            // As in ShowFullIntervalStatus, -1 stays in place when the count search below throws.
            long count = -1;
            try
            {
                var now = DateTime.Now;
                var intervalFrom = now.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
                var intervalTo = now.Add(new TimeSpan(0, 0, 0));
                NetworkCredential networkCredential = GetNetworkCredential(nonEventView.Impersonation);
                count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI,
                    intervalFrom, intervalTo, 0), networkCredential);
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
            }
            
            // The checkbox value is sent as the string "checked" or an empty string so the
            // template can emit it directly as an HTML attribute. The thresholds are copied from
            // TimeConfiguration as plain numbers.
            var data = new
            {
                Name = string.Format("Non Event: {0}", nonEventView.Name),
                Count = count,
                NonEventView = new
                {
                    Name = nonEventView.Name,
                    Description = nonEventView.Description,
                    TimeSpan = nonEventView.TimeConfiguration.TimeSpan,
                    EnableFullIntervalEvaluation = nonEventView.FullIntervallEvaluationEnabled ? "checked" : "",
                    WarningMin = nonEventView.TimeConfiguration.Warning.Min,
                    WarningMax = nonEventView.TimeConfiguration.Warning.Max,
                    WarningLogText = nonEventView.TimeConfiguration.Warning.LogText,
                    ErrorMin = nonEventView.TimeConfiguration.Error.Min,
                    ErrorMax = nonEventView.TimeConfiguration.Error.Max,
                    ErrorLogText = nonEventView.TimeConfiguration.Error.LogText,
                }
            };

            // Unlike the Show handlers, this method returns without a surrounding try block, so
            // any exception escapes to the caller.
            Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();
            collection.Items = new List<Collection_Json_V2.Item>();
            collection.Items.Add(new Collection_Json_V2.Item
            {
                Data = data
            });
            collection.Template = GetTemplate("FullIntervalEdit");
            return Response_Ok(collection);
        }

        /// <summary>
        /// Overwrites the full-interval settings of one view and writes the whole settings model
        /// back to the file. String parameters arrive URL-encoded and are decoded before they are
        /// stored, while integers are stored as given. A negative min or max means "no limit"
        /// elsewhere, for example -1. The view name is not editable here, so the resource keeps its
        /// name and lookup key.
        /// </summary>
        public Collection_Json_V2.ApiCollection SaveFullInterval(string resourceName, string categoryName, string applicationName,
            string description, string timeSpan, bool evaluationEnabled,
            int warningMin, int warningMax, string warningLogText,
            int errorMin, int errorMax, string errorLogText)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
            // resourceName is decoded before the comparison, so "My%20View" finds the view named
            // "My View".
            var nonEventView =
                settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(resourceName)).
                    FirstOrDefault();

            // Changes are made to the view object inside the loaded model. Writing that model back
            // rewrites every other view in the file as it was read.
            if (nonEventView != null)
            {
                nonEventView.Description = WebUtility.UrlDecode(description);
                nonEventView.FullIntervallEvaluationEnabled = evaluationEnabled;
                nonEventView.TimeConfiguration.TimeSpan = WebUtility.UrlDecode(timeSpan);
                nonEventView.TimeConfiguration.Warning.Min = warningMin;
                nonEventView.TimeConfiguration.Warning.Max = warningMax;
                nonEventView.TimeConfiguration.Warning.LogText = WebUtility.UrlDecode(warningLogText);
                nonEventView.TimeConfiguration.Error.Min = errorMin;
                nonEventView.TimeConfiguration.Error.Max = errorMax;
                nonEventView.TimeConfiguration.Error.LogText = WebUtility.UrlDecode(errorLogText);

                // The write happens before the response is built. If the write throws, the
                // exception leaves the method and no StatusOk message is sent.
                WriteToSettingsFileJson(settingsFromFile);

                Collection_Json_V2.Collection resultCollection = new Collection_Json_V2.Collection();
                resultCollection.Items = new List<Collection_Json_V2.Item>();
                var result = new ExecutedActionMessage { StatusOk = true };

                resultCollection.Items.Add(new Collection_Json_V2.Item
                {
                    Data = result
                });

                return Response_Ok(resultCollection);
            }

            // The 500 message echoes resourceName as received, before any decoding.
            return Response_InternalServerError("500", "Error", string.Format("Non Event view '{0}' was not found", resourceName));
        }

        /// <summary>
        /// Shows the count for one weekly partial interval. applicationName picks the view, because
        /// TestNonEventView names each view's Application after the view. resourceName picks the
        /// interval through its quoted day/time suffix. Only the first occurrence of the interval's
        /// start weekday inside the view's TimeSpan is searched; see DoSearchForPartialInterval.
        /// </summary>
        public Collection_Json_V2.ApiCollection ShowPartialIntervalStatus(string resourceName, string categoryName,
            string applicationName)
        {
            try
            {
                var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
                var nonEventView =
                    settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).
                        FirstOrDefault();
                // The interval is found by parsing text, not by an id. A name built before the
                // interval was edited may no longer match and gives null here.
                var partialInterval = GetPartialIntervalFromResourceName(resourceName, nonEventView);

                long count = -1;
                try
                {
                    // Any failure inside the search, including an interval that the name did not
                    // match, is logged and leaves Count at -1.
                    count = DoSearchForPartialInterval(nonEventView, partialInterval);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                }

                var data = new
                {
                    Name = string.Format("Non Event: {0}", nonEventView.Name),
                    Count = count
                };

                Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();

                collection.Items = new List<Collection_Json_V2.Item>();
                collection.Items.Add(new Collection_Json_V2.Item
                {
                    Data = data
                });

                collection.Template = GetTemplate("PartialIntervalStatus");

                return Response_Ok(collection);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Searches one window for a partial interval. The window runs from the start weekday's
        /// time to the end weekday's time that follows it. The start date is the first date the
        /// helper returns for the start weekday between now minus the view's TimeSpan and now.
        /// TestNonEventView, by contrast, evaluates every such date.
        /// </summary>
        private static long DoSearchForPartialInterval(NonEventView nonEventView, PartialInterval partialInterval)
        {
            long count = -1;
            DateTime now = DateTime.Now;
            DateTime intervalFrom = now.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
            DateTime intervalTo = now.Add(new TimeSpan(0, 0, 0));
            NetworkCredential networkCredential = GetNetworkCredential(nonEventView.Impersonation);

            // FirstOrDefault gives default(DateTime) when the helper yields no date, and the
            // window is then built from that date.
            var start = DateTimeHelper.DayOfWeekDateTimes(intervalFrom, intervalTo, partialInterval.Start.DayOfWeek).FirstOrDefault();
            // The date part is rebuilt at midnight and the configured start time is added.
            // Example: a start date of Monday with time "08:00" gives Monday 08:00:00.
            var startDateTime = new DateTime(start.Year, start.Month, start.Day).Add(TimeSpan.Parse(partialInterval.Start.Time));

            // Counts forward from the start weekday to the end weekday, wrapping over Sunday.
            // Example: Friday (5) to Monday (1) gives (7 + (1 - 5)) % 7 = 3 days. The same weekday
            // on both ends gives 0, so the interval ends on the same day.
            int daysUntilEnd = (7 + (partialInterval.End.DayOfWeek - start.DayOfWeek)) % 7;
            var end = startDateTime.AddDays(daysUntilEnd);
            // Example: start Friday 18:00 and end Monday "06:00" give an end of Monday 06:00:00,
            // three days later.
            var endDateTime = new DateTime(end.Year, end.Month, end.Day) + TimeSpan.Parse(partialInterval.End.Time);

            count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI,
                startDateTime, endDateTime, 0), networkCredential);

            return count;
        }

        /// <summary>
        /// Recovers the start and end of a partial interval from its resource name. Example: "View,
        /// Interval: 'Monday 08:00 - Friday 17:00'" loses its closing quote, keeps the text after
        /// the last remaining quote, and splits on spaces into [Monday, 08:00, -, Friday, 17:00].
        /// Tokens 0 and 1 give the start and tokens 3 and 4 give the end. A name that does not
        /// follow this pattern throws while it is parsed.
        /// </summary>
        private static PartialInterval GetPartialIntervalFromResourceName(string resourceName, NonEventView nonEventView)
        {
            var tmp = resourceName;
            tmp = tmp.Substring(0, tmp.Length - 1); //Remove last '
            // The last remaining quote is the one that opens the suffix, so quotes inside the view
            // name itself do not affect the result.
            tmp = tmp.Substring(tmp.LastIndexOf("'") + 1);
            var times = tmp.Split(' ');

            // Enum.Parse reads back the English day names that DayOfWeek.ToString wrote into the
            // name in TestNonEventView. The "-" separator at index 2 is skipped.
            var startDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), times[0]);
            var endDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), times[3]);
            var start = new DayTime { DayOfWeek = startDay, Time = times[1] };
            var end = new DayTime { DayOfWeek = endDay, Time = times[4] };

            // Times are compared as strings, so "8:00" and "08:00" do not match. A name built from
            // the current settings carries the stored text and matches it exactly. When nothing
            // matches, the result is null.
            var partialInterval =
                nonEventView.TimeConfiguration.Intervals.Where(pi =>
                    (pi.Start.DayOfWeek == start.DayOfWeek && pi.Start.Time == start.Time) &&
                    (pi.End.DayOfWeek == end.DayOfWeek && pi.End.Time == end.Time)).FirstOrDefault();
            return partialInterval;
        }

        /// <summary>
        /// Builds the PartialIntervalEdit form for one interval: two day dropdowns with the current
        /// days preselected, the start and end times, the thresholds and a current count. The view
        /// and the interval must both resolve, because their fields are read without null checks.
        /// </summary>
        public Collection_Json_V2.ApiCollection EditPartialInterval(string resourceName, string categoryName,
            string applicationName)
        {
            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
            var nonEventView =
                settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).
                    FirstOrDefault();
            var partialInterval = GetPartialIntervalFromResourceName(resourceName, nonEventView);

            long count = -1;
            try
            {
                count = DoSearchForPartialInterval(nonEventView, partialInterval);
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
            }

            // The keys equal the numeric DayOfWeek values (Sunday 0 through Saturday 6). Each
            // posted Value therefore round-trips through SavePartialInterval's (DayOfWeek) cast.
            // Sunday is listed last so the entries are written Monday first.
            var days = new Dictionary<int, string>
                           {
                               {1, "Monday"},
                               {2, "Tuesday"},
                               {3, "Wednesday"},
                               {4, "Thursday"},
                               {5, "Friday"},
                               {6, "Saturday"},
                               {0, "Sunday"}
                           };

            var options = new List<FormSelectValue>();
            foreach (var day in days)
            {
                // Only the option whose key equals the interval's start weekday gets "selected".
                // Example: a Wednesday start marks the option with Value "3".
                options.Add(new FormSelectValue { DisplayValue = day.Value, Value = day.Key.ToString(), Title = day.Value, Attributes = day.Key == (int)partialInterval.Start.DayOfWeek ? "selected" : "" });
            }

            var options2 = new List<FormSelectValue>();
            foreach (var day in days)
            {
                // Same construction as the start list, but matched against the end weekday so both
                // dropdowns can be preselected independently.
                options2.Add(new FormSelectValue { DisplayValue = day.Value, Value = day.Key.ToString(), Title = day.Value, Attributes = day.Key == (int)partialInterval.End.DayOfWeek ? "selected" : "" });
            }

            var data = new
                           {
                               Name = string.Format("Non Event: {0}", nonEventView.Name),
                               Count = count,
                               NonEventView = new
                                                  {
                                                      Name = nonEventView.Name,
                                                      StartDayOptions = options,
                                                      StartTime = partialInterval.Start.Time,
                                                      EndDayOptions = options2,
                                                      EndTime = partialInterval.End.Time,

                                                      WarningMin = partialInterval.Warning.Min,
                                                      WarningMax = partialInterval.Warning.Max,
                                                      WarningLogText = partialInterval.Warning.LogText,
                                                      ErrorMin = partialInterval.Error.Min,
                                                      ErrorMax = partialInterval.Error.Max,
                                                      ErrorLogText = partialInterval.Error.LogText,
                                                  }
                           };

            Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();
            collection.Items = new List<Collection_Json_V2.Item>();
            collection.Items.Add(new Collection_Json_V2.Item
                                     {
                                         Data = data
                                     });
            collection.Template = GetTemplate("PartialIntervalEdit");
            return Response_Ok(collection);
        }

        /// <summary>
        /// Replaces the days, times and thresholds of one partial interval and writes the settings
        /// file. resourceName must still carry the interval's start and end from before the edit,
        /// because that is how the interval is found. The day parameters are cast straight to
        /// DayOfWeek, for example 0 for Sunday or 3 for Wednesday, and the times are stored as the
        /// decoded strings.
        /// </summary>
        public Collection_Json_V2.ApiCollection SavePartialInterval(string resourceName, string categoryName, string applicationName,
           int startDay, string startTime,
           int endDay, string endTime,
           int warningMin, int warningMax, string warningLogText,
           int errorMin, int errorMax, string errorLogText)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
            var nonEventView =
                settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).
                    FirstOrDefault();
            var partialInterval = GetPartialIntervalFromResourceName(resourceName, nonEventView);

            // The same object is removed, edited and added again, so it moves to the end of
            // Intervals. TestNonEventView sorts the intervals before use, so this position does
            // not change evaluation order.
            nonEventView.TimeConfiguration.Intervals.Remove(partialInterval);
            partialInterval.Start.DayOfWeek = (DayOfWeek)startDay;
            // The stored time string becomes part of the next resource name. Its exact text
            // decides future lookups by GetPartialIntervalFromResourceName.
            partialInterval.Start.Time = WebUtility.UrlDecode(startTime);
            partialInterval.End.DayOfWeek = (DayOfWeek)endDay;
            partialInterval.End.Time = WebUtility.UrlDecode(endTime);
            partialInterval.Warning.Min = warningMin;
            partialInterval.Warning.Max = warningMax;
            partialInterval.Warning.LogText = WebUtility.UrlDecode(warningLogText);
            partialInterval.Error.Min = errorMin;
            partialInterval.Error.Max = errorMax;
            partialInterval.Error.LogText = WebUtility.UrlDecode(errorLogText);

            nonEventView.TimeConfiguration.Intervals.Add(partialInterval);
            WriteToSettingsFileJson(settingsFromFile);

            Collection_Json_V2.Collection resultCollection = new Collection_Json_V2.Collection();
            resultCollection.Items = new List<Collection_Json_V2.Item>();
            var result = new ExecutedActionMessage { StatusOk = true };

            resultCollection.Items.Add(new Collection_Json_V2.Item
            {
                Data = result
            });

            return Response_Ok(resultCollection);
        }

        /// <summary>
        /// Monthly counterpart of ShowPartialIntervalStatus. The view comes from the decoded
        /// applicationName and the interval from the day markers in resourceName. The count covers
        /// the window from GetDatesForMonthlyInterval, measured against now.
        /// </summary>
        public Collection_Json_V2.ApiCollection ShowMonthlyIntervalStatus(string resourceName, string categoryName,string applicationName)
        {
            try
            {
                var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
                var nonEventView =
                    settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();
                var monthlyInterval = GetMonthlyIntervalFromResourceName(resourceName, nonEventView);

                long count = -1;
                try
                {
                    count = DoSearchForMonthlyInterval(nonEventView, monthlyInterval);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                }

                var data = new
                {
                    Name = string.Format("Non Event: {0}", nonEventView.Name),
                    Count = count
                };

                var collection = new Collection_Json_V2.Collection();
                collection.Items = new List<Collection_Json_V2.Item>();
                collection.Items.Add(new Collection_Json_V2.Item
                {
                    Data = data
                });

                collection.Template = GetTemplate("MonthlyIntervalStatus");

                return Response_Ok(collection);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Resolves the monthly window against now and counts the log entries inside it. It shares
        /// GetDatesForMonthlyInterval with TestNonEventView, so the status view and the monitored
        /// resource search the same dates.
        /// </summary>
        private static long DoSearchForMonthlyInterval(NonEventView nonEventView, MonthlyInterval monthlyInterval)
        {
            long count = -1;
            DateTime now = DateTime.Now;
            var dateTimeInterval = GetDatesForMonthlyInterval(now, monthlyInterval);

            NetworkCredential networkCredential = GetNetworkCredential(nonEventView.Impersonation);
            count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI, dateTimeInterval.Start, dateTimeInterval.End, 0), networkCredential);

            return count;
        }

        /// <summary>
        /// Recovers a monthly interval's start and end days from the quoted part of its resource
        /// name. Example: "View, Monthly Interval: '1:st - last day of month'" gives the parts
        /// ["1:st", "last day of month"], which become StartDay 1 and EndDay -1. The interval is
        /// then found by those two numbers.
        /// </summary>
        private static MonthlyInterval GetMonthlyIntervalFromResourceName(string resourceName,NonEventView nonEventView)
        {
            var tmp = resourceName;
            tmp = tmp.Substring(0, tmp.Length - 1); //Remove last '
            tmp = tmp.Substring(tmp.LastIndexOf("'") + 1);
            // " - " with surrounding spaces is the separator, so the hyphen-free negative markers
            // such as "second last day of month" stay whole.
            var monthlyIntervalResourceSplit = tmp.Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries);            

            int sDay = 0;
            int eDay = 0;
            // Text containing "day of month" is a negative marker. It is matched by building the
            // text for -1 down to -31 with AddNegativDaySuffix and keeping the first exact match.
            // Example: "third last day of month" gives -3. When no marker text matches, sDay stays
            // 0.
            if (monthlyIntervalResourceSplit[0].Contains("day of month"))
            {
                for (int i = -1; i >= -31; i--)
                {
                    if (AddNegativDaySuffix(i) == monthlyIntervalResourceSplit[0])
                    {
                        sDay = i;
                        break;
                    }
                }
            }
            else
            {
                // A positive marker such as "15:th" is split at the colon that
                // AddOrdinalNumberSuffix inserts, giving 15.
                sDay = int.Parse(monthlyIntervalResourceSplit[0].Split(':')[0]);
            }

            // The last part is used for the end. When the name has a single marker, the array has
            // one element, so start and end read the same text. Example: "'15:th'" gives sDay =
            // eDay = 15.
            if (monthlyIntervalResourceSplit[monthlyIntervalResourceSplit.Length - 1].Contains("day of month"))
            {
                for (int i = -1; i >= -31; i--)
                {
                    if (AddNegativDaySuffix(i) == monthlyIntervalResourceSplit[monthlyIntervalResourceSplit.Length - 1])
                    {
                        eDay = i;
                        break;
                    }
                }
            }
            else
            {
                eDay = int.Parse(monthlyIntervalResourceSplit[monthlyIntervalResourceSplit.Length - 1].Split(':')[0]);
            }

            // Both days must match. Null results when no interval has this pair, for example after
            // its days were changed by SaveMonthlyInterval.
            var monthlyInterval = nonEventView.MonthlyIntervals.Where(mi => mi.StartDay == sDay && mi.EndDay == eDay).FirstOrDefault();
            return monthlyInterval;
        }

        /// <summary>
        /// Builds the MonthlyIntervalEdit form for one monthly interval. StartDay and EndDay are
        /// sent as raw integers, where negative values count back from the end of the month. The
        /// view and the interval must both resolve, because their fields are read directly.
        /// </summary>
        public Collection_Json_V2.ApiCollection EditMonthlyInterval(string resourceName, string categoryName,string applicationName)
        {
            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
            var nonEventView =
                settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).
                    FirstOrDefault();
            var monthlyInterval = GetMonthlyIntervalFromResourceName(resourceName, nonEventView);

            long count = -1;
            try
            {
                count = DoSearchForMonthlyInterval(nonEventView, monthlyInterval);
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
            }     
            
            var data = new
            {
                Name = string.Format("Non Event: {0}", nonEventView.Name),
                Count = count,
                NonEventView = new
                {
                    Name = nonEventView.Name,
                    StartDay = monthlyInterval.StartDay,
                    EndDay = monthlyInterval.EndDay,

                    WarningMin = monthlyInterval.Warning.Min,
                    WarningMax = monthlyInterval.Warning.Max,
                    WarningLogText = monthlyInterval.Warning.LogText,
                    ErrorMin = monthlyInterval.Error.Min,
                    ErrorMax = monthlyInterval.Error.Max,
                    ErrorLogText = monthlyInterval.Error.LogText,
                }
            };

            Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();
            collection.Items = new List<Collection_Json_V2.Item>();
            collection.Items.Add(new Collection_Json_V2.Item
            {
                Data = data
            });
            collection.Template = GetTemplate("MonthlyIntervalEdit");
            return Response_Ok(collection);
        }

        /// <summary>
        /// Replaces a monthly interval's days and thresholds, then writes the settings file.
        /// resourceName must carry the pre-edit day markers. Days are stored as given. A later
        /// evaluation with either day equal to 0 throws in GetDayFromMonthlyInterval, and
        /// TestNonEventView marks that resource Unavailable.
        /// </summary>
        public Collection_Json_V2.ApiCollection SaveMonthlyInterval(string resourceName, string categoryName, string applicationName,
           int startDay, int endDay,
           int warningMin, int warningMax, string warningLogText,
           int errorMin, int errorMax, string errorLogText)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
            var nonEventView =
                settingsFromFile.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).
                    FirstOrDefault();
            var monthlyInterval = GetMonthlyIntervalFromResourceName(resourceName, nonEventView);

            // The interval is removed and added again after the edit, so it moves to the end of
            // MonthlyIntervals. TestNonEventView orders the intervals with MonthlyIntervalComparer
            // before use.
            nonEventView.MonthlyIntervals.Remove(monthlyInterval);
            monthlyInterval.StartDay = startDay;
            monthlyInterval.EndDay = endDay;            
            monthlyInterval.Warning.Min = warningMin;
            monthlyInterval.Warning.Max = warningMax;
            monthlyInterval.Warning.LogText = WebUtility.UrlDecode(warningLogText);
            monthlyInterval.Error.Min = errorMin;
            monthlyInterval.Error.Max = errorMax;
            monthlyInterval.Error.LogText = WebUtility.UrlDecode(errorLogText);

            nonEventView.MonthlyIntervals.Add(monthlyInterval);
            WriteToSettingsFileJson(settingsFromFile);

            Collection_Json_V2.Collection resultCollection = new Collection_Json_V2.Collection();
            resultCollection.Items = new List<Collection_Json_V2.Item>();
            var result = new ExecutedActionMessage { StatusOk = true };

            resultCollection.Items.Add(new Collection_Json_V2.Item
            {
                Data = result
            });

            return Response_Ok(resultCollection);
        }

        /// <summary>
        /// Lists request groups that never received an ACK/NAK. The window runs from now minus
        /// TimeSpan to now minus LongestWaitTimeSpan, so every request in it has had the full wait
        /// time. Results are grouped by the field selected in the URI's selectedGroupingId
        /// parameter. A group with no entry of AckNackMessageTypeId is missing, unless its date is
        /// an ignored date.
        /// </summary>
        public Collection_Json_V2.ApiCollection ShowMissingAckNaks(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                SettingsModel settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
                AckNackView ackNackView = settingsFromFile.AckNackViews.Where(anv => anv.Name == resourceName).FirstOrDefault();
                
                // Example: TimeSpan "1.00:00:00" and LongestWaitTimeSpan "00:30:00" give a window
                // from 24 hours ago to 30 minutes ago. The two ends are computed from separate
                // DateTime.Now calls.
                DateTime intervalFrom = DateTime.Now.Subtract(TimeSpan.Parse(ackNackView.TimeConfiguration.TimeSpan));
                DateTime intervalTo = DateTime.Now.Subtract(TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan));
                List<SearchResult> resultSearch = ViewHelper.GetAckNakViewResult(intervalFrom, intervalTo, ackNackView);
                // The grouping field id is read from the view URI's query string. The URI must
                // carry a selectedGroupingId parameter with an integer value, otherwise int.Parse
                // throws.
                var uri = HttpUtility.ParseQueryString(new Uri(ackNackView.URI).Query);
                var searchFieldId = int.Parse(uri.GetValues("selectedGroupingId").FirstOrDefault());

                string searchRepositoryApiMarker = "api/search";
                int idxOfApiSearch = ackNackView.URI.IndexOf(searchRepositoryApiMarker);
                // Derives a message-type link pattern from the view URI. Example:
                // "prefix/api/search?x" becomes "prefix/Repository/MessageType/{0}". The URI must
                // contain "api/search", because an index of -1 makes Substring throw.
                string urlToMessageTypes = ackNackView.URI.Substring(0, idxOfApiSearch) + "Repository/MessageType/{0}";

                TimeSpan timeSpan = TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan);
                // Example: a wait of 1.02:05:09 prints "1 days, 2 hours, 5 minutes, 9 seconds
                // (1.02:05:09)". The hours, minutes and seconds in parentheses are zero-padded to
                // two digits.
                string waitFor = string.Format("{0} days, {1} hours, {2} minutes, {3} seconds ({0}.{4}:{5}:{6})", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Hours.ToString("D2"), timeSpan.Minutes.ToString("D2"), timeSpan.Seconds.ToString("D2"));

                var events = new EventListResult
                {
                    Title = string.Format("Missing ACK/NAKs for Log View '{0}'", ackNackView.Name),
                    Description = ackNackView.Description,
                    SearchTimeSpan = new SearchTimeSpan
                    {
                        FromDate = intervalFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                        ToDate = intervalTo.ToString("yyyy-MM-dd HH:mm:ss")
                    },
                    WaitForAckNack = waitFor,
                    Events = new List<EventDetails>(),
                    SearchFieldName = ""
                };

                // counter counts every missing group, but only groups while counter is at most
                // MAXNUMBEROFEVENTS are added to Events. The reported total can therefore exceed
                // the listed entries.
                int counter = 1;
                //Group the search result with correlation ID
                foreach(var searchResult in resultSearch.GroupBy(sr => sr.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId).Value))
                {
                    // The grouping key is that field's Value, so every search result must carry
                    // the grouping field. A result without it fails in the key selector above.
                    var all = searchResult.ToList();
                    // The group's last entry stands for the request. Its LogDateTime is checked
                    // against the ignored dates and its details fill the listed event, so the
                    // search result order decides which entry that is.
                    var eventObj = all.Last();
                    DateTime current = eventObj.Event.LogDateTime;                                         

                    bool ignoreDate = false;
                    // Each ignored date string has YYYY, MM and DD replaced by today's year, month
                    // and day before parsing. Example: "YYYY-12-24" in 2024 becomes "2024-12-24".
                    // The loop stops at the first date falling on the same calendar day as the
                    // request.
                    foreach(IgnoreDate ignoredDate in ackNackView.TimeConfiguration.IgnoreDates.OrderBy(t => DateTime.Parse(t.Date.Replace("YYYY", DateTime.Now.Year.ToString()).Replace("MM", DateTime.Now.Month.ToString()).Replace("DD", DateTime.Now.Day.ToString()))))
                    {
                        DateTime ignoreCurrent = DateTime.Parse(ignoredDate.Date.Replace("YYYY", DateTime.Now.Year.ToString()).Replace("MM", DateTime.Now.Month.ToString()).Replace("DD", DateTime.Now.Day.ToString()));
                        if(current.Day == ignoreCurrent.Day && current.Month == ignoreCurrent.Month && current.Year == ignoreCurrent.Year)
                        {
                            ignoreDate = true;
                            break;
                        }
                    }

                    if (!ignoreDate)
                    {
                        // The ACK/NAK is any entry in the group with the configured message type
                        // id. Its timing is not checked here; lateness is handled by
                        // ShowDelayedAckNaks.
                        var ackNake = all.FirstOrDefault(mt => mt.Event.MessageTypeId == ackNackView.AckNackMessageTypeId);
                        if (ackNake == null)
                        {
                            var searchfield = eventObj.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId); ;

                            // The column heading comes from the first missing group and is not
                            // changed by later groups.
                            if (string.IsNullOrEmpty(events.SearchFieldName))
                            {
                                events.SearchFieldName = searchfield.Name;
                            }

                            if (counter <= MAXNUMBEROFEVENTS)
                            {
                                var eventDetails = new EventDetails
                                {
                                    LogDateTime = eventObj.Event.LogDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                                    MessageType = new EventMessageType
                                    {
                                        MessageTypeId = eventObj.Event.MessageTypeId,
                                        Name = eventObj.MessageType == null
                                                   ? eventObj.Event.OriginalMessageTypeName
                                                   : eventObj.MessageType.Name,
                                        URL = string.Format(urlToMessageTypes, eventObj.Event.MessageTypeId)
                                    },
                                    SearchFieldValue = searchfield.Value
                                };

                                events.Events.Add(eventDetails);
                            }

                            counter++;
                        }
                    }
                }

                // counter started at 1, so counter - 1 is the number of missing groups found,
                // including any beyond the listed cap.
                events.NumberOfEvents = counter - 1;

                Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();
                collection.Items = new List<Collection_Json_V2.Item>();
                
                collection.Items.Add(new Collection_Json_V2.Item
                {
                    Data = events
                });
                collection.Template = GetTemplate("AckNackMissingEvents");

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Lists groups whose ACK/NAK arrived later than LongestWaitTimeSpan after the group's last
        /// entry. It uses the same window, grouping, ignored dates and message-type links as
        /// ShowMissingAckNaks. Groups without any ACK/NAK are not listed here.
        /// </summary>
        public Collection_Json_V2.ApiCollection ShowDelayedAckNaks(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                SettingsModel settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();
                AckNackView ackNackView = settingsFromFile.AckNackViews.Where(anv => anv.Name == resourceName).FirstOrDefault();

                DateTime intervalFrom = DateTime.Now.Subtract(TimeSpan.Parse(ackNackView.TimeConfiguration.TimeSpan));
                DateTime intervalTo = DateTime.Now.Subtract(TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan));
                List<SearchResult> resultSearch = ViewHelper.GetAckNakViewResult(intervalFrom, intervalTo, ackNackView);
                var uri = HttpUtility.ParseQueryString(new Uri(ackNackView.URI).Query);
                var searchFieldId = int.Parse(uri.GetValues("selectedGroupingId").FirstOrDefault());

                string searchRepositoryApiMarker = "api/search";
                int idxOfApiSearch = ackNackView.URI.IndexOf(searchRepositoryApiMarker);
                string urlToMessageTypes = ackNackView.URI.Substring(0, idxOfApiSearch) + "Repository/MessageType/{0}";
                                
                TimeSpan timeSpan = TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan);
                string waitFor = string.Format("{0} days, {1} hours, {2} minutes, {3} seconds ({0}.{4}:{5}:{6})", timeSpan.Days, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds, timeSpan.Hours.ToString("D2"), timeSpan.Minutes.ToString("D2"), timeSpan.Seconds.ToString("D2"));

                var events = new EventListResult
                {
                    Title = string.Format("Delayed ACK/NAKs for Log View '{0}'", ackNackView.Name),
                    Description = ackNackView.Description,
                    SearchTimeSpan = new SearchTimeSpan
                    {
                        FromDate = intervalFrom.ToString("yyyy-MM-dd HH:mm:ss"),
                        ToDate = intervalTo.ToString("yyyy-MM-dd HH:mm:ss")
                    },
                    WaitForAckNack = waitFor,
                    Events = new List<EventDetails>(),
                    SearchFieldName = ""
                };

                int counter = 1;
                //Group the search result with correlation ID
                foreach(var searchResult in resultSearch.GroupBy(sr => sr.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId).Value))
                {
                    var all = searchResult.ToList();
                    var eventObj = all.Last();
                    DateTime current = eventObj.Event.LogDateTime;
                    // Example: a last entry at 10:00 with LongestWaitTimeSpan "00:30:00" expects
                    // the reply by 10:30. A reply at 10:45 is delayed.
                    DateTime ackNackExpectedDate = current.Add(TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan));

                    bool ignoreDate = false;
                    foreach (IgnoreDate ignoredDate in ackNackView.TimeConfiguration.IgnoreDates.OrderBy(t => DateTime.Parse(t.Date.Replace("YYYY", DateTime.Now.Year.ToString()).Replace("MM", DateTime.Now.Month.ToString()).Replace("DD", DateTime.Now.Day.ToString()))))
                    {
                        DateTime ignoreCurrent = DateTime.Parse(ignoredDate.Date.Replace("YYYY", DateTime.Now.Year.ToString()).Replace("MM", DateTime.Now.Month.ToString()).Replace("DD", DateTime.Now.Day.ToString()));
                        if (current.Day == ignoreCurrent.Day && current.Month == ignoreCurrent.Month && current.Year == ignoreCurrent.Year)
                        {
                            ignoreDate = true;
                            break;
                        }
                    }

                    if (!ignoreDate)
                    {
                        var ackNake = all.FirstOrDefault(mt => mt.Event.MessageTypeId == ackNackView.AckNackMessageTypeId);
                        if (ackNake != null)
                        {
                            // The comparison is strict, so a reply logged exactly at the expected
                            // time counts as on time.
                            if (ackNake.Event.LogDateTime > ackNackExpectedDate) // Delayed
                            {
                                // The delay is measured from the group's last entry, not from the
                                // expected time. In the example above it is 00:45:00, not
                                // 00:15:00.
                                TimeSpan delayedWith = ackNake.Event.LogDateTime - current;
                                var searchfield = ackNake.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId); ;

                                if (string.IsNullOrEmpty(events.SearchFieldName))
                                {
                                    events.SearchFieldName = searchfield.Name;
                                }

                                // Same layout as waitFor. Example: 0.00:45:00 prints "0 days, 0
                                // hours, 45 minutes, 0 seconds (0.00:45:00)".
                                string delay = string.Format("{0} days, {1} hours, {2} minutes, {3} seconds ({0}.{4}:{5}:{6})", delayedWith.Days, delayedWith.Hours, delayedWith.Minutes, delayedWith.Seconds, delayedWith.Hours.ToString("D2"), delayedWith.Minutes.ToString("D2"), delayedWith.Seconds.ToString("D2"));
                                
                                if (counter <= MAXNUMBEROFEVENTS)
                                {
                                    var eventDetails = new EventDetails
                                    {
                                        LogDateTime = ackNake.Event.LogDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                                        MessageType = new EventMessageType
                                        {
                                            MessageTypeId = ackNake.Event.MessageTypeId,
                                            Name = ackNake.MessageType == null ? ackNake.Event.OriginalMessageTypeName : ackNake.MessageType.Name,
                                            URL = string.Format(urlToMessageTypes, ackNake.Event.MessageTypeId)
                                        },
                                        SearchFieldValue = searchfield.Value,
                                        TimeDifference = delay,
                                    };

                                    events.Events.Add(eventDetails);
                                }

                                counter++;
                            }
                        }
                    }
                }

                // As in ShowMissingAckNaks, the total counts every delayed group, even those past
                // the listed cap.
                events.NumberOfEvents = counter - 1;

                Collection_Json_V2.Collection collection = new Collection_Json_V2.Collection();
                collection.Items = new List<Collection_Json_V2.Item>();

                collection.Items.Add(new Collection_Json_V2.Item
                {
                    Data = events
                });
                collection.Template = GetTemplate("AckNackDelayedEvents");

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Hands the connection and settings to the base class by reference and keeps the settings
        /// for later reads and updates. Each instance gets fresh GUID cache keys, so the cached
        /// Source and configuration of one instance never collide with another's entries.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection, string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings)
        {
            _settings = settings;

            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns the actions for the filter with an ETag. Unauthenticated callers get the
        /// Unauthorized response before any actions are built.
        /// </summary>
        public override Collection_Json_V2.ApiCollection Actions(string filter = "")
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            return Response_Ok_WithEtag(CreateCollection_MultipleOk(GetActions(filter)));
        }

        /// <summary>
        /// Returns the cached settings-plus-schema collection. Any failure, such as an unreadable
        /// settings file, is logged and turned into a 500 with a generic message.
        /// </summary>
        public override Collection_Json_V2.ApiCollection Configuration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                return Response_Ok_WithEtag(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                LogError("Failed to load settings", ex);

                return Response_InternalServerError("500", "Failed to load settings", "See log for more details");
            }
        }

        /// <summary>
        /// Saves a configuration posted as JSON. The steps are: deserialize it, normalize it and
        /// copy Environment and Debug into the live service settings, write the file, drop the
        /// cached configuration, and return the configuration rebuilt from disk. Invalid JSON or a
        /// failed write is logged and returned as a 500.
        /// </summary>
        public override Collection_Json_V2.ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var settingsModel = LoadSettings(settings);
                // Normalizing before the write means the file never holds a null NonEventViews
                // list or a null MonthlyIntervals list.
                settingsModel = UpdateServiceSettingsFromModel(ref _settings, settingsModel);

                WriteToSettingsFileJson(settingsModel);

                var uiSettingsCache = new VALRITO.Libraries.Api.Extentions.Cache();
                // The cache entry is removed after the write, so GetCollectionConfiguration reads
                // the new file. The Source cache is not cleared, so monitored resources keep their
                // cached state until DefaultCacheTime passes.
                uiSettingsCache.Remove(_configurationCacheKey);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                LogError("Failed to save settings", ex);

                return Response_InternalServerError("500", "Error while saving settings", "See log for more details");
            }
        }


        /// <summary>
        /// Returns the resource tree for monitoring, taken from the cache under _sourceCacheKey
        /// when an entry exists. On a cache miss, every view is searched and the tree is rebuilt.
        /// The result is then cached for DefaultCacheTime, whether the evaluation succeeded or not.
        /// </summary>
        public Source Source()
        {
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }

            var sourceCache = new VALRITO.Libraries.Api.Extentions.Cache();

            Source source = (Source)sourceCache.Get(_sourceCacheKey);

            if (source == null)
            {
                source = new Source
                {
                    Environment = _settings.Environment,
                    Version = _version,
                    Server = Environment.MachineName
                };

                // Categories are created before the resources so every resource's CategoryId
                // refers to a category that the Source carries.
                var categories = CYNOVIK.MonitorAgent.NonEvents.Helpers.CategoriesHelper.CreateCategories();
                source.Categories = categories;

                try
                {
                    // GetResourcesForSource already catches failures per view. This catch handles
                    // failures outside those loops, such as an unreadable settings file, by adding
                    // one Unavailable resource named after the machine.
                    GetResourcesForSource(ref source);
                }
                catch (Exception ex)
                {
                    source.Resources.Add(new Resource()
                    {
                        LogText = ex.Message + (ex.InnerException != null ? string.Format(" {0}", ex.InnerException.Message) : string.Empty),
                        Description = ex.ToString(),
                        Name = string.Format("Non Event Agent on Server '{0}'", Environment.MachineName),
                        StatusCode = ResourceStatusCode.Unavailable
                    });
                }

                // The Source is cached even when it holds the error resource. A failure therefore
                // keeps being reported until the cache time expires.
                sourceCache.Add(_sourceCacheKey, source, VALRITO.Libraries.Api.Extentions.CachePriority.Default, _settings.DefaultCacheTime);
            }

            return Source_Ok_WithEtag(source);
        }

        /// <summary>
        /// Deserializes the posted text with Json.NET. Invalid JSON throws, and both callers catch
        /// that and answer with a 500.
        /// </summary>
        private static SettingsModel LoadSettings(string jsonSettings)
        {
            var settingsModel = JsonConvert.DeserializeObject<SettingsModel>(jsonSettings);

            return settingsModel;
        }

        /// <summary>
        /// Gets the settings
        /// </summary>
        /// <returns>Named array of settings</returns>
        private Collection_Json_V2.Collection GetCollectionConfiguration()
        {
            // On a cache hit the settings file is not read. A file changed outside
            // SaveConfiguration and ImportConfiguration shows up only after the cache time passes.
            var cache = new VALRITO.Libraries.Api.Extentions.Cache();

            var settings = (VALRITO.Models.Generic.AutoFields.RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (settings == null)
            {
                settings = new VALRITO.Models.Generic.AutoFields.RemoteConfiguration();

                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                var jObject = JObject.FromObject(settingsModel);

                // Settings are stored as compact JSON text next to the form schema from
                // SchemaJsonHelper. The client gets the values and their editing rules in one
                // item.
                settings.Settings = jObject.ToString(Newtonsoft.Json.Formatting.None);
                settings.Schema = SchemaJsonHelper.GetSchema();

                cache.Add(_configurationCacheKey, settings, VALRITO.Libraries.Api.Extentions.CachePriority.Default, _settings.DefaultCacheTime);
            }

            return new Collection_Json_V2.Collection
            {
                Version = _version,
                Items = new List<Collection_Json_V2.Item>{
                    new Collection_Json_V2.Item
                    {
                        Data = settings
                    }
                }
            };
        }


        /// <summary>
        /// Copies Environment and Debug from the model into the live service settings through the
        /// reference. It replaces a null NonEventViews list and each null MonthlyIntervals list
        /// with empty lists, so TestNonEventView can enumerate and sort them. It returns the same
        /// model instance.
        /// </summary>
        public static SettingsModel UpdateServiceSettingsFromModel(ref IServiceSettings settings, SettingsModel settingsModel)
        {
            settings.Environment = settingsModel.Environment;
            settings.EnableDebugOutput = settingsModel.Debug;

            if (settingsModel.NonEventViews == null)
            {
                settingsModel.NonEventViews = new List<NonEventView>();
            }
            settingsModel.NonEventViews.ForEach(v =>
                                                v.MonthlyIntervals = v.MonthlyIntervals == null ? new List<MonthlyInterval>() : v.MonthlyIntervals);
            return settingsModel;
        }


        /// <summary>
        /// Returns the settings file as indented JSON text in a single-item collection. Errors are
        /// logged and their message is returned in a 500.
        /// </summary>
        public Collection_Json_V2.ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                var jObject = JObject.FromObject(settingsModel);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(jObject.ToString(Newtonsoft.Json.Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);

                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        /// <summary>
        /// Imports a full configuration the same way SaveConfiguration does. The response is then
        /// read back from disk and returned as indented JSON, so it shows exactly what was written,
        /// including the normalized empty lists.
        /// </summary>
        public Collection_Json_V2.ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                var importedModel = UpdateServiceSettingsFromModel(ref _settings, LoadSettings(settings));
                WriteToSettingsFileJson(importedModel);
                new VALRITO.Libraries.Api.Extentions.Cache().Remove(_configurationCacheKey);

                var settingsModel = ReadFromSettingsFileJson<SettingsModel>();

                var jObject = JObject.FromObject(settingsModel);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(jObject.ToString(Newtonsoft.Json.Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get import configuration", ex);

                return Response_InternalServerError("500", "Error", ex.Message);
            }
        }

        /// <summary>
        /// Adds resources for every configured view to source. Each view is evaluated inside its
        /// own try, so one failing view is logged and the rest are still evaluated. Non-event views
        /// run before ACK/NAK views, which fixes the order of the application ids.
        /// </summary>
        private Source GetResourcesForSource(ref Source source)
        {
            var settingsFromFile = ReadFromSettingsFileJson<SettingsModel>();

            foreach (var nonEventView in settingsFromFile.NonEventViews)
            {
                try
                {
                    TestNonEventView(source, nonEventView);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                }
            }

            foreach (var ackNackView in settingsFromFile.AckNackViews)
            {
                try
                {
                    TestAckNackView(source, ackNackView);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Failed to evaluate Ack Nack View '{0}'", ackNackView.Name), ex);
                }
            }
            return source;
        }

        /// <summary>
        /// Adds one Application for the view and its resources. There is one full-interval
        /// resource, one resource per partial interval and one per monthly interval, all tied to
        /// the same application id. Each resource starts as Ok and is then set by SetResourceStatus
        /// from a log view count.
        /// </summary>
        private void TestNonEventView(Source source, NonEventView nonEventView)
        {
            // The id is taken before the Application is added. Example: with 2 applications
            // already present, this view gets id 3.
            int appId = source.Applications.Count + 1;
            var utcTimeNow = DateTime.Now;
            // The window ends now and reaches back by TimeSpan. The partial-interval section uses
            // it only to find start dates, while the full-interval count uses it directly.
            var intervalFrom = utcTimeNow.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
            var intervalTo = utcTimeNow.Add(new TimeSpan(0, 0, 0));
            NetworkCredential networkCredential = GetNetworkCredential(nonEventView.Impersonation);

            //Full
            {
                // Exceptions escaping this block are discarded by the empty catch at its end, so
                // the partial and monthly sections still run for this view.
                try
                {
                    source.Applications.Add(new Application
                    {
                        ApplicationId = appId,
                        Name = string.Format("{0}", nonEventView.Name),
                        Description = string.Format("{0}", nonEventView.Description)
                    });                    

                    Resource resource = null;                        
                    Resource fullIntervalResource = new Resource()
                    {
                        Name = nonEventView.Name,
                        CategoryId = NonEventsCategories.FullInterval,
                        ApplicationId = appId,
                        Description = nonEventView.Description,
                        StatusCode = ResourceStatusCode.Ok,
                    };
                    resource = fullIntervalResource;
                    // The resource is added before it is evaluated. It stays in the Source with
                    // whatever status it has reached even if a later step fails.
                    source.Resources.Add(resource);

                    // A negative bound means "no limit". Evaluation runs only when it is enabled
                    // and at least one warning or error bound is 0 or more. Example: all four
                    // bounds at -1 leave the resource Ok with its plain description and no search.
                    if (nonEventView.FullIntervallEvaluationEnabled && ((nonEventView.TimeConfiguration.Warning != null &&(nonEventView.TimeConfiguration.Warning.Min >= 0 ||
                                       nonEventView.TimeConfiguration.Warning.Max >= 0)) ||
                                      (nonEventView.TimeConfiguration.Error != null && (nonEventView.TimeConfiguration.Error.Min >= 0 ||
                                       nonEventView.TimeConfiguration.Error.Max >= 0))))
                    {
                        // The threshold lines are appended only when evaluation runs, so the
                        // description shows the limits actually applied.
                        fullIntervalResource.Description += "\r\n";
                        fullIntervalResource.Description += GetDescriptionMinMax("Warning",
                                                     nonEventView.TimeConfiguration.Warning);
                        fullIntervalResource.Description += GetDescriptionMinMax("Error",
                                                     nonEventView.TimeConfiguration.Error);
                        try
                        {
                            var count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI,
                                                           intervalFrom, intervalTo, 0), networkCredential);

                            // Full-interval resources have a category that GetResourceTimeStatus
                            // treats as evaluated at once. A count below the minimum is reported
                            // immediately rather than waiting for intervalTo.
                            fullIntervalResource = SetResourceStatus(fullIntervalResource, count,
                                nonEventView.TimeConfiguration.Warning.Min,
                                nonEventView.TimeConfiguration.Warning.Max,
                                nonEventView.TimeConfiguration.Error.Min, 
                                nonEventView.TimeConfiguration.Error.Max,
                                nonEventView.TimeConfiguration.Warning.LogText,
                                nonEventView.TimeConfiguration.Error.LogText,
                                intervalFrom, intervalTo, utcTimeNow);
                        }
                        catch (Exception ex)
                        {
                            var errorMessage =
                                string.Format("Could not complete a search in the Log View get results for the Non Event '{0}', Error: MA-NONEVENTS-1,  Exception: {1}", nonEventView.Name, ex.ToString());
                            // A failed search marks the resource Unavailable, with the full
                            // exception text in LogText and in the log.
                            fullIntervalResource.StatusCode = ResourceStatusCode.Unavailable;
                            fullIntervalResource.LogText = errorMessage;
                            LogError(errorMessage, ex);
                        }
                    }
                }
                catch
                {
                }
            }

            //Partial
            {
                // Intervals are ordered by start weekday with DayOfWeekComparer and then by the
                // parsed start time, which fixes the order of the resources. A start time that
                // TimeSpan.Parse rejects throws when Count() runs the query. That exception leaves
                // this method and is caught per view in GetResourcesForSource.
                var partialIntervals = nonEventView.TimeConfiguration.Intervals.OrderBy(t => t.Start.DayOfWeek,
                                                             new DayOfWeekComparer()).ThenBy(
                                                                 t => TimeSpan.Parse(t.Start.Time));
                if (partialIntervals.Count() > 0)
                {
                    foreach (var interval in partialIntervals)
                    {
                        // Example name: "View, Interval: 'Monday 08:00 - Friday 17:00'".
                        // GetPartialIntervalFromResourceName parses exactly this quoted suffix, so
                        // the two must stay in step.
                        Resource resource = new Resource()
                        {
                            Name = string.Format("{0}, Interval: '{1} {2} - {3} {4}'", nonEventView.Name,
                                                 interval.Start.DayOfWeek, interval.Start.Time,
                                                 interval.End.DayOfWeek, interval.End.Time),
                            CategoryId = NonEventsCategories.PartialInterval,
                            ApplicationId = appId,
                            Description = nonEventView.Description,
                            StatusCode = ResourceStatusCode.Ok,
                        };
                        resource.Description += "\r\n";
                        resource.Description += GetDescriptionMinMax("Warning", interval.Warning);
                        resource.Description += GetDescriptionMinMax("Error", interval.Error);
                        source.Resources.Add(resource);

                        try
                        {
                            // Every date the helper yields for the start weekday within the view's
                            // window is evaluated below, not only the first as in
                            // DoSearchForPartialInterval.
                            var daysTimes = DateTimeHelper.DayOfWeekDateTimes(intervalFrom, intervalTo, interval.Start.DayOfWeek);

                            // With no start date in the window, the resource stays Ok with an
                            // explanatory LogText. The loop then moves to the next interval.
                            if (daysTimes.Count() == 0)
                            {
                                resource.LogText = string.Format("Not evaluated since the length of the TimeSpan value does not span start day and time: '{0} {1}'.", interval.Start.DayOfWeek,
                                        interval.Start.Time);
                                continue;
                            }

                            // Each occurrence overwrites the resource's status and LogText. The
                            // status left after the loop is that of the last start date processed.
                            foreach (var start in daysTimes)
                            {
                                bool partialIntervalIsIgnored = false;
                                foreach (IgnoreDate ignoredDate in nonEventView.TimeConfiguration.IgnoreDates.OrderBy(t => DateTime.Parse(t.Date.Replace("YYYY", utcTimeNow.Year.ToString()).Replace("MM", utcTimeNow.Month.ToString()).Replace("DD", utcTimeNow.Day.ToString()))))
                                {
                                    // The ignored date is resolved against the same now as the
                                    // window. Example: "YYYY-MM-01" on a day in March 2024 gives 1
                                    // March 2024.
                                    var ignoreCurrent = GetIgnoredDate(ignoredDate, utcTimeNow);

                                    if (start.Day == ignoreCurrent.Day && start.Month == ignoreCurrent.Month && start.Year == ignoreCurrent.Year)
                                    {
                                        //skip to next search, this parial interval is not going to evaluated
                                        resource.StatusCode = ResourceStatusCode.Ok;
                                        resource.LogText = string.Format("Not evaluated, Interval has start date '{0}' in list of ignored dates.",
                                        new DateTime(ignoreCurrent.Year, ignoreCurrent.Month, ignoreCurrent.Day).ToShortDateString());
                                        // A start date on an ignored day skips only this
                                        // occurrence's search. Any other occurrence in the window
                                        // is still evaluated.
                                        partialIntervalIsIgnored = true;
                                        break;
                                    }
                                }

                                if (!partialIntervalIsIgnored)
                                {
                                    var startDateTime = new DateTime(start.Year, start.Month, start.Day).Add(TimeSpan.Parse(interval.Start.Time));

                                    // Same weekday arithmetic as DoSearchForPartialInterval.
                                    // Example: a Saturday start and a Sunday end give (7 + (0 -
                                    // 6)) % 7 = 1 day.
                                    int daysUntilEnd = (7 + (interval.End.DayOfWeek - start.DayOfWeek)) % 7;
                                    var end = startDateTime.AddDays(daysUntilEnd);
                                    var endDateTime = new DateTime(end.Year, end.Month, end.Day) + TimeSpan.Parse(interval.End.Time);

                                    try
                                    {
                                        var count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI,
                                                                                    startDateTime, endDateTime, 0), networkCredential);

                                        // Minimum thresholds for this category are applied only
                                        // once utcTimeNow is past endDateTime. Until then a low
                                        // count is reported as "Not yet evaluated" with Ok; see
                                        // GetResourceTimeStatus.
                                        resource = SetResourceStatus(resource, count, interval.Warning.Min,
                                                                     interval.Warning.Max, interval.Error.Min, interval.Error.Max,
                                                                     interval.Warning.LogText, interval.Error.LogText,
                                                                     startDateTime, endDateTime, utcTimeNow);
                                    }
                                    catch (Exception ex)
                                    {
                                        var errorMessage =
                                        string.Format("Could not complete a search in the Log View get results for the Non Event '{0}', Error: MA-NONEVENTS-2,  Exception: {1}", nonEventView.Name, ex.ToString());
                                        resource.StatusCode = ResourceStatusCode.Unavailable;
                                        resource.LogText = errorMessage;
                                        LogError(errorMessage, ex);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures outside the inner search, such as an end time
                            // TimeSpan.Parse rejects, mark the resource Unavailable. The message
                            // is appended to LogText and the description is replaced with the
                            // exception text.
                            resource.StatusCode = ResourceStatusCode.Unavailable;
                            resource.LogText += ex.Message;
                            resource.Description = ex.ToString();
                        }
                    }
                }
            }

            //Monthly
            {
                // Monthly intervals are sorted with MonthlyIntervalComparer. They need a non-null
                // MonthlyIntervals list, which UpdateServiceSettingsFromModel guarantees for
                // configurations saved or imported here.
                var monthlyIntervals = nonEventView.MonthlyIntervals.OrderBy(t => t, new MonthlyIntervalComparer());
                if (monthlyIntervals.Count() > 0)
                {
                    foreach (var interval in monthlyIntervals)
                    {
                        // GetMonthlyResourceName produces the name that
                        // GetMonthlyIntervalFromResourceName later parses, for example "View,
                        // Monthly Interval: '1:st - last day of month'".
                        Resource resource = new Resource()
                        {
                            Name = GetMonthlyResourceName(nonEventView, interval),
                            CategoryId = NonEventsCategories.MonthlyInterval,
                            ApplicationId = appId,
                            Description = nonEventView.Description,
                            StatusCode = ResourceStatusCode.Ok,
                        };
                        resource.Description += "\r\n";
                        resource.Description += GetDescriptionMinMax("Warning", interval.Warning);
                        resource.Description += GetDescriptionMinMax("Error", interval.Error);
                        source.Resources.Add(resource);

                        try
                        {
                            // The window is computed outside the inner try. A day of 0 throws in
                            // GetDayFromMonthlyInterval and is handled by the outer catch, not
                            // logged as a search error.
                            var dateTimeInterval = GetDatesForMonthlyInterval(utcTimeNow, interval);
                            try
                            {
                                var count = ViewHelper.GetSearchResults(ViewHelper.FixUri(nonEventView.URI,
                                                                                           dateTimeInterval.Start, dateTimeInterval.End, 0), networkCredential);

                                // As for partial intervals, a count under the minimum becomes a
                                // status only after dateTimeInterval.End has passed.
                                resource = SetResourceStatus(resource, count, interval.Warning.Min,
                                                             interval.Warning.Max, interval.Error.Min, interval.Error.Max,
                                                             interval.Warning.LogText, interval.Error.LogText,
                                                             dateTimeInterval.Start, dateTimeInterval.End, utcTimeNow);
                            }
                            catch (Exception ex)
                            {
                                var errorMessage =
                                    string.Format("Could not complete a search in the Log View get results for the Non Event '{0}', Error: MA-NONEVENTS-2,  Exception: {1}", nonEventView.Name, ex.ToString());
                                resource.StatusCode = ResourceStatusCode.Unavailable;
                                resource.LogText = errorMessage;
                                LogError(errorMessage, ex);
                            }
                        }
                        catch (Exception ex)
                        {
                            resource.StatusCode = ResourceStatusCode.Unavailable;
                            resource.LogText += ex.Message;
                            resource.Description = ex.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the dates for the intervals, returned as an interval (start, end)
        /// </summary>
        public static DateTimeInterval GetDatesForMonthlyInterval(DateTime utcTimeNow, MonthlyInterval monthlyInterval)
        {
            // Picks the most recent occurrence of the monthly interval relative to utcTimeNow.
            // Start and end days are each resolved in the current or the previous month, and
            // January rolls back to December of the previous year. The start is midnight of the
            // start day and the end is 23:59:59 of the end day.
            var result = new DateTimeInterval();
            int year = utcTimeNow.Year;
            int month = utcTimeNow.Month;

            int lastDayOfMonth = DateTime.DaysInMonth(year, month);
            // Both days are negative and both fall before today in this month, so this month's
            // occurrence has started. Example: 31 March with days -3 and -1 gives 28 < 31 and 30 <
            // 31, so the month stays March.
            if (monthlyInterval.StartDay < 0 && monthlyInterval.EndDay < 0 &&
                ((lastDayOfMonth + monthlyInterval.StartDay < utcTimeNow.Day) &&
                 (lastDayOfMonth + monthlyInterval.EndDay < utcTimeNow.Day)))
            {
                // Do nothing.
            }
            else if ((monthlyInterval.StartDay < 0 || //Last day of this month
                      (monthlyInterval.StartDay > monthlyInterval.EndDay && monthlyInterval.EndDay > 0) ||
                      monthlyInterval.StartDay > utcTimeNow.Day) //Start day is not today
                    )
            {
                // The start moves to the previous month when it counts from month end, when the
                // interval wraps over a month boundary, or when its start day is still ahead.
                // Example: on 3 March, days 25 to 5 wrap (25 > 5), giving a start of 25 February.
                // Days 10 to 20 also start in February because 10 > 3.
                month = month - 1;
            }

            // Stepping back from January gives month 0, which becomes December of the previous
            // year. Example: 5 January 2024 with days 25 to 5 gives a start of 25 December 2023.
            if (month == 0)
            {
                year = year - 1;
                month = 12;
            }
            // Example: 10 March 2024 with StartDay -3 moved to February. February 2024 has 29
            // days, giving day 29 + (1 - 3) = 27, so the start is 27 February 00:00:00.
            int startDay = GetDayFromMonthlyInterval(year, month, monthlyInterval.StartDay);
            result.Start = new DateTime(year, month, startDay, 0, 0, 0);

            int endYear = utcTimeNow.Year;
            int endMonth = utcTimeNow.Month;
            // The end stays in the current month unless the start moved back and either the end
            // counts from month end or the whole interval lies ahead of today. Example: on 3
            // March, days 10 to 20 end on 20 February. Days 25 to 5 keep their end on 5 March.
            if (month != utcTimeNow.Month && (monthlyInterval.EndDay < 0 || //Take the last day of last month
                      (monthlyInterval.StartDay <= monthlyInterval.EndDay && monthlyInterval.EndDay > utcTimeNow.Day && monthlyInterval.StartDay > utcTimeNow.Day)) //Take last month's monthly interval
                )
            {
                endMonth = endMonth - 1;
            }
            // Same January rollback as for the start, applied separately because the end month can
            // differ from the start month.
            if (endMonth == 0)
            {
                endYear = endYear - 1;
                endMonth = 12;
            }
            int endDay = GetDayFromMonthlyInterval(endYear, endMonth, monthlyInterval.EndDay);
            // The end is inclusive to the last second. Example: an EndDay of -1 in February 2024
            // gives 29 February 23:59:59.
            result.End = new DateTime(endYear, endMonth, endDay, 23, 59, 59);
            
            return result;
        }

        /// <summary>
        /// Builds the display name and lookup key for a monthly interval. Positive days become
        /// ordinal markers such as "5:th" and negative days become text such as "second last day of
        /// month". Example: days 1 and -1 give "View, Monthly Interval: '1:st - last day of
        /// month'".
        /// </summary>
        private static string GetMonthlyResourceName(NonEventView nonEventView, MonthlyInterval monthlyInterval)
        {
            string startMarkerText;
            if (monthlyInterval.StartDay > 0)
            {
                startMarkerText = AddOrdinalNumberSuffix(monthlyInterval.StartDay);
            }
            else
            {
                startMarkerText = AddNegativDaySuffix(monthlyInterval.StartDay);
            }

            string endMarkerText;
            if (monthlyInterval.EndDay > 0)
            {
                endMarkerText = AddOrdinalNumberSuffix(monthlyInterval.EndDay);
            }
            else
            {
                endMarkerText = AddNegativDaySuffix(monthlyInterval.EndDay);
            }

            // Equal markers collapse to one, for example "View, Monthly Interval: '15:th'". The
            // parser reads that single marker as both start and end.
            if (startMarkerText != endMarkerText)
            {
                return string.Format("{0}, Monthly Interval: '{1} - {2}'",
                                             nonEventView.Name, startMarkerText, endMarkerText);
            }
            else
            {
                return string.Format("{0}, Monthly Interval: '{1}'",
                                             nonEventView.Name, startMarkerText);
            }
        }

        /// <summary>
        /// Turns a negative day into text. -1, -2 and -3 get words, and anything else uses the
        /// ordinal of its magnitude. Example: -4 gives "4:th last day of month" and -21 gives
        /// "21:st last day of month". GetMonthlyIntervalFromResourceName matches these exact
        /// strings, so they must not change independently.
        /// </summary>
        private static string AddNegativDaySuffix(int day)
        {
            string result = "";
     
            switch(day)
            {
                case -1:
                    result = "last day of month";
                    break;
                case -2:
                    result = "second last day of month";
                    break;
                case -3:
                    result = "third last day of month";
                    break;
                default:
                    result = string.Format("{0} last day of month", AddOrdinalNumberSuffix(day * -1));
                    break;
            }

            return result;
        }

        
        /// <summary>
        /// Resolves a configured day to a real day of the given month. Positive days are capped at
        /// the month length, so 31 in April 2024 gives 30. Negative days count back from the end,
        /// so -1 in February 2024 gives 29 and -3 gives 27.
        /// </summary>
        private static int GetDayFromMonthlyInterval(int year, int month, int day)
        {
            if (day > 0)
            {
                if (DateTime.DaysInMonth(year, month) < day)
                {
                    return DateTime.DaysInMonth(year, month);
                }
                return day;
            }
            else if (day < 0)
            {
                // Example: -2 in a 31-day month gives 31 + (1 - 2) = 30, the second last day.
                return DateTime.DaysInMonth(year, month) + (1 + day);
            }
            else
            {
                // Zero has no meaning as a month day here, so it throws. The monthly sections of
                // TestNonEventView catch this and mark the resource Unavailable.
                throw new Exception("Bad start/end day can not be set to zero!");
            }
        }

        /// <summary>
        /// Adds the th, st, nd or rd suffix
        /// </summary>
        private static string AddOrdinalNumberSuffix(int day)
        {
            // Chooses an English ordinal suffix from the last two digits. Example: 1 gives "1:st",
            // 2 gives "2:nd", 23 gives "23:rd", and 11, 12 and 13 give "th" through the teen case.
            string abbreviation = "th";
            //'st', 'nd', 'rd'

            int num = day % 100;
            // 11, 12 and 13 break out with the "th" default, so 111 also gives "111:th" because
            // 111 % 100 is 11.
            switch (num)
            {
                case 11:
                case 12:
                case 13:
                    break;

                default:
                    switch ((num % 10))
                    {
                        case 1: 
                            abbreviation = "st";
                            break;
                        case 2: 
                            abbreviation = "nd";
                            break;
                        case 3: 
                            abbreviation = "rd";
                            break;
                    }
                    break;
            }

            // The colon separating number and suffix is what GetMonthlyIntervalFromResourceName
            // splits on to read the number back.
            return string.Format("{0}:{1}", day, abbreviation);
        }

        /// <summary>
        /// Returns credentials only when impersonation exists, is enabled and has a non-blank
        /// DomainUser and Password. The user and domain passed to NetworkCredential are the parts
        /// that GetUser and GetDomain take from DomainUser. In every other case null is returned
        /// and passed to the searches as given.
        /// </summary>
        private static NetworkCredential GetNetworkCredential(Impersonation impersonation)
        {
            NetworkCredential networkCredential = null;
            if (impersonation != null && impersonation.Enabled)
            {
                if (!string.IsNullOrWhiteSpace(impersonation.DomainUser) && !string.IsNullOrWhiteSpace(impersonation.Password))
                {
                    networkCredential = new NetworkCredential(impersonation.DomainUser.GetUser(),
                        impersonation.Password, impersonation.DomainUser.GetDomain());
                }
            }
            return networkCredential;
        }
        /// <summary>
        /// Adds one Application and one resource for an ACK/NAK view. The resource begins
        /// Unavailable, becomes Ok after a successful search, and is raised to Warning for delayed
        /// replies or to Error at the first missing reply. A failing search throws out of this
        /// method, and GetResourcesForSource logs it while the resource stays Unavailable.
        /// </summary>
        private void TestAckNackView(Source source, AckNackView ackNackView)
        {
            // This marker is appended at most once, however many more delayed groups follow the
            // first.
            string delayed = " Additional delayed records found.";
            DateTime utcTimeNow = DateTime.Now;
            DateTime intervalFrom = DateTime.Now.Subtract(TimeSpan.Parse(ackNackView.TimeConfiguration.TimeSpan));
            DateTime intervalTo = DateTime.Now.Subtract(TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan));
            NetworkCredential networkCredential = GetNetworkCredential(ackNackView.Impersonation);
            source.Applications.Add(new Application
            {
                ApplicationId = source.Applications.Count + 1,
                Name = string.Format("{0}", ackNackView.Name),
                Description = string.Format("{0}", ackNackView.Description)
            });

            // ApplicationId is the count after the Add above, so it equals the id just given to
            // this view's Application. CategoryId is the fixed value 3 for ACK/NAK resources.
            Resource resource = new Resource()
            {
                StatusCode = ResourceStatusCode.Unavailable,
                Name = ackNackView.Name,
                Description = ackNackView.Description,
                CategoryId = 3,
                ApplicationId = source.Applications.Count
            };            
            source.Resources.Add(resource);

            // Grouping needs the selectedGroupingId query parameter. Without it the resource stays
            // Unavailable with this explanation and no search is run.
            if (new Uri(ackNackView.URI).AbsoluteUri.IndexOf("selectedGroupingId") < 0)
            {
                resource.LogText = "Invalid value for URI, group by is missing.";
                resource.Description = "Ack/Nack evalation can only be performed on a LogView with a GroupBy clause.";
            }
            else if (intervalTo > utcTimeNow)
            {
                // intervalTo is now minus LongestWaitTimeSpan, so it lies after now only when that
                // TimeSpan is negative.
                resource.LogText = "Invalid time configuration, TimeSpan + LongestWaitTimeSpan cannot past now.";
                resource.Description = "Cannot evaluate Ack/Nack if the window to check pasts now. Change the value for TimeSpan and/or LongestWaitTimeSpan.";
            }
            else
            {
                // The window is the same as in ShowMissingAckNaks. MaxNumberOfEventsToQuery is
                // passed to FixUri here, where the other searches pass 0.
                List<SearchResult> resultSearch = ViewHelper.GetSearchResultsList(ViewHelper.FixUri(ackNackView.URI,
                                                                                       intervalFrom, intervalTo, ackNackView.MaxNumberOfEventsToQuery), networkCredential);

                // Reaching this line means the search did not throw, so the initial Unavailable
                // state is replaced by Ok before the groups are judged.
                if (resource.StatusCode == ResourceStatusCode.Unavailable)
                {
                    //Remove unavailable status code...if no exception was thrown!
                    resource.StatusCode = ResourceStatusCode.Ok;
                    resource.LogText = string.Empty;
                }

                var uri = HttpUtility.ParseQueryString(new Uri(ackNackView.URI).Query);
                var searchFieldId = int.Parse(uri.GetValues("selectedGroupingId").FirstOrDefault());

                //Group the search result with correlation ID
                foreach (var searchResult in resultSearch.GroupBy(sr => sr.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId).Value))
                {
                    // Every grouped result must carry the grouping field, because the key selector
                    // above reads its Value directly.
                    var all = searchResult.ToList();
                    var eventObj = all.Last();
                    DateTime current = eventObj.Event.LogDateTime;                                         
                    // Example: a last entry at 10:00 with a wait of "00:30:00" sets the deadline
                    // to 10:30. A reply at 10:31 turns the resource Warning.
                    DateTime ackNackExpectedDate = current.Add(TimeSpan.Parse(ackNackView.TimeConfiguration.LongestWaitTimeSpan));

                    bool ignoreDate = false;
                    foreach (IgnoreDate ignoredDate in ackNackView.TimeConfiguration.IgnoreDates.OrderBy(t => DateTime.Parse(t.Date.Replace("YYYY", utcTimeNow.Year.ToString()).Replace("MM", utcTimeNow.Month.ToString()).Replace("DD", utcTimeNow.Day.ToString()))))
                    {
                        // Ignored dates are resolved against this method's utcTimeNow, so all
                        // groups compare against the same calendar day values.
                        DateTime ignoreCurrent = GetIgnoredDate(ignoredDate, utcTimeNow);
                        if(current.Day == ignoreCurrent.Day && current.Month == ignoreCurrent.Month && current.Year == ignoreCurrent.Year)
                        {
                            ignoreDate = true;
                            break;
                        }
                    }

                    if (!ignoreDate)
                    {
                        // Value and Name of the grouping field are both put into the status text,
                        // for example "'OrderId'='42'".
                        var searchfield = eventObj.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId).Value;
                        var searchfield2 = eventObj.SearchFieldValues.FirstOrDefault(sfv => sfv.SearchFieldId == searchFieldId).Name;
                        
                        var ackNake = all.FirstOrDefault(mt => mt.Event.MessageTypeId == ackNackView.AckNackMessageTypeId);
                        if (ackNake == null)
                        {
                            resource.StatusCode = ResourceStatusCode.Error;
                            resource.LogText = string.Format("Ack/Nack is missing for '{0}'='{1}'.", searchfield2, searchfield);
                            // The break ends the scan over all groups. The first missing reply
                            // decides the Error status and its text names only that group.
                            break;
                        }

                        // Once Warning is set, each further delayed group only appends the marker.
                        // The text keeps the details of the first delayed group.
                        if (ackNake.Event.LogDateTime > ackNackExpectedDate && resource.StatusCode == ResourceStatusCode.Warning)  // Multi deplayed Ack/Nak
                        {
                            if (!resource.LogText.Contains(delayed))
                            {
                                resource.LogText += delayed;
                            }
                        }
                        else if (ackNake.Event.LogDateTime > ackNackExpectedDate && resource.StatusCode != ResourceStatusCode.Warning)  // Delayed
                        {
                            // The first delayed group sets Warning with its details. Later groups
                            // are still checked, so a missing reply can still raise the resource
                            // to Error.
                            resource.StatusCode = ResourceStatusCode.Warning;                            
                            var delayedWith = ackNake.Event.LogDateTime - current;
                            var delay = "";
                            // Days and hours are added only when needed. Example: 1 day 0 hours 5
                            // minutes 3 seconds gives "1 days 0 hours 5 minutes 3 seconds", and 4
                            // minutes 10 seconds gives "4 minutes 10 seconds".
                            if (delayedWith.Days > 0)
                            {
                                delay += string.Format("{0} days ", delayedWith.Days);
                            }

                            if (delayedWith.Hours > 0 || delayedWith.Days > 0)
                            {
                                delay += string.Format("{0} hours ", delayedWith.Hours);
                            }

                            delay += string.Format("{0} minutes {1} seconds",
                                                                       delayedWith.Minutes, delayedWith.Seconds);                            
                            // The reply time is passed through ToLocalTime and formatted as
                            // "yyyy-MM-dd HH:mm:ss" for the status text.
                            resource.LogText = string.Format("Delayed response warning. Last delayed Ack/Nack was received '{2}' for '{0}'='{1}'. Response time='{3}'.", searchfield2,
                                searchfield, ackNake.Event.LogDateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                                delay);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the YYYY, MM and DD placeholders with utcTimeNow's values, without padding, and
        /// parses the result with DateTime.Parse under the current culture. Example: "YYYY-MM-15"
        /// in March 2024 becomes "2024-3-15". A date that still fails to parse throws.
        /// </summary>
        public static DateTime GetIgnoredDate(IgnoreDate ignoredDate, DateTime utcTimeNow)
        {
            return DateTime.Parse(ignoredDate.Date.Replace("YYYY", utcTimeNow.Year.ToString()).Replace("MM", utcTimeNow.Month.ToString()).Replace("DD", utcTimeNow.Day.ToString()));
        }
        
        /// <summary>
        /// Formats one threshold line for a description. A negative bound shows as "No limit" and a
        /// null MinMax adds nothing. Example: Warning with Min 2 and Max -1 gives a new line, then
        /// "Warning threshold for number of expected events minimum: '2', maximum: 'No limit'".
        /// </summary>
        private static string GetDescriptionMinMax(string name, MinMax count)
        {
            if (count != null)
            {
                string min = "No limit";
                if (count.Min >= 0)
                {
                    min = count.Min.ToString();
                }
                string max = "No limit";
                if (count.Max >= 0)
                {
                    max = count.Max.ToString();
                }
                return string.Format("\r\n{0} threshold for number of expected events minimum: '{1}', maximum: '{2}'",name, min, max);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Error thresholds are checked before warning thresholds and the first breach sets the
        /// status, so a count breaking both is reported as Error. Example: count 25 with error max
        /// 20 and warning max 10 gives Error; count 12 gives Warning. With no breach, the resource
        /// becomes Ok with an empty LogText, which replaces any earlier text.
        /// </summary>
        private Resource SetResourceStatus(Resource resource, long count, int warningMin,
                                                          int warningMax, int errorMin, int errorMax, string warningLogText, string errorLogText, DateTime intervalStart, DateTime intervalEnd, DateTime utcTimeNow)
        {
            var error = GetResourceTimeStatus(ResourceStatusCode.Error, "error", resource,
                                                    count, errorMin, errorMax, errorLogText,
                                                    intervalStart, intervalEnd, utcTimeNow);
            if (error != null)
            {
                return error;
            }
            var warning = GetResourceTimeStatus(ResourceStatusCode.Warning, "warning", resource,
                                                    count, warningMin, warningMax, warningLogText,
                                                    intervalStart, intervalEnd, utcTimeNow);
            if (warning != null)
            {
                return warning;
            }
            resource.StatusCode = ResourceStatusCode.Ok;
            resource.LogText = "";
            return resource;
        }

        /// <summary>
        /// Applies one level's thresholds. A bound of -1 or lower is switched off. The max is
        /// checked first and applies at once; the min applies at once for category 1 and for other
        /// categories only after intervalEnd. Null means neither bound was breached. A non-null
        /// result is the same resource, changed in place.
        /// </summary>
        private Resource GetResourceTimeStatus(ResourceStatusCode setStatusCode, string logStatusText,
                                               Resource resource, long count, int countMin, int countMax, 
                                               string logText, DateTime intervalStart, DateTime intervalEnd,
                                               DateTime utcTimeNow)
        {
            // Example: countMax 10 and count 11 set the status. The configured log text replaces
            // the standard message when it is not blank.
            if (countMax > -1 && count > countMax)
            {
                resource.StatusCode = setStatusCode;
                if (string.IsNullOrWhiteSpace(logText))
                {
                    resource.LogText = string.Format("Too many events occured within timespan. The number of logged events exceeed {0} threshold '{1}'",
                                                      logStatusText, countMax);
                }
                else
                {
                    resource.LogText = logText;
                }
                return resource;
            }
            else if (countMin > -1 && count < countMin)
            {
                //Full interval statuses are evaluated at once, other intervals only after the interval has ended
                if (resource.CategoryId == 1 || utcTimeNow > intervalEnd)
                {
                    // For full intervals, or once the interval has ended, a low count gets the
                    // level's status. Example: countMin 5 with count 3 after intervalEnd gives the
                    // status.
                    resource.StatusCode = setStatusCode;
                    if (string.IsNullOrWhiteSpace(logText))
                    {
                        resource.LogText = string.Format("Too few events occured within timespan. The number of logged events did not exceeed {0} threshold '{1}'.",
                                                          logStatusText, countMin);
                    }
                    else
                    {
                        resource.LogText = logText;
                    }
                }
                else
                {
                    // An interval still running with too few events is reported Ok with a "Not yet
                    // evaluated" note, because more events may still arrive before intervalEnd.
                    resource.StatusCode = ResourceStatusCode.Ok;
                    resource.LogText = string.Format("Not yet evaluated for timespan '{0} - {1}'.", intervalStart, intervalEnd);                    
                }
                return resource;
            }
            // Null tells SetResourceStatus to go on to the next level or to settle on Ok.
            return null;
        }
    }
}
