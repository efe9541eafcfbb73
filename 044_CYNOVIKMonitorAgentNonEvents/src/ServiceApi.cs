/*
 * Serves a web API for a monitoring agent that checks whether expected log events arrived within
 * configured time windows. Show and Edit methods read the settings model from the JSON settings
 * file, find a view by name, work out a time window, count or fetch events through
 * FlowSearchHelper, and wrap the result in a Collection rendered by an HTML template embedded in
 * the assembly. Save methods change the loaded model in place and write the whole model back.
 * Configuration methods load, upgrade, verify and persist the model and clear the cached
 * configuration. The ACK/NAK checks record evaluated lazy-loaded groups in an in-memory cache for
 * 20 minutes and skip them while the entry lives.
 */
namespace CYNOVIK.MonitorAgent.NonEvents
{
    #region using

    using VALRITO.Libraries.Api;
    using VALRITO.Libraries.Common.Generic;
    using VALRITO.Libraries.Service.Contracts;
    using CYNOVIK.Libraries.Model.Api.v2;
    using CYNOVIK.Libraries.ServiceApi;
    using CYNOVIK.Libraries.ServiceApi.Models;
    using CYNOVIK.MonitorAgent.NonEvents.Contracts;
    using CYNOVIK.MonitorAgent.NonEvents.Extensions;
    using CYNOVIK.MonitorAgent.NonEvents.Helpers;
    using CYNOVIK.MonitorAgent.NonEvents.Models;
    using CYNOVIK.MonitorAgent.NonEvents.Models.Settings;
    using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
    using log4net;
    using Newtonsoft.Json;
    using PCLWebUtility;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using VALRITO.Models.Generic.AutoFields;
    using VALRITO.Models.Generic.Mustache.Actions;
    using VALRITO.Models.Generic.Mustache.Fields;
    using System.Reflection;
    using VALRITO.Libraries.Common.Assemblies;
    using LazyCache;
    using VALRITO.Libraries.Common.Cache;
    using CYNOVIK.Libraries.Contracts.ServiceContracts;
    using CYNOVIK.Libraries.Model.Config;
    using Newtonsoft.Json.Linq;
    using CYNOVIK.Libraries.Contracts.DataContracts;
    using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;
    using CYNOVIK.MonitorAgent.NonEvents.Models.Settings.Interfaces;
    using CYNOVIK.Libraries.Model.Api.v4.FlowSearch;
    using CYNOVIK.Libraries.Model.Log;
    using Action = VALRITO.Models.Generic.Mustache.Actions.Action;
    using ServiceApiBase = CYNOVIK.Libraries.ServiceApi.ServiceApiBase;
    using Source = CYNOVIK.Libraries.Contracts.DataContracts.Source;
    using Field = VALRITO.Models.Generic.Mustache.Fields.Field;
    #endregion
    /// <summary>
    /// Non Events service API class
    /// </summary>
    public class ServiceApi : ServiceApiBase, INonEventContract, IMonitorAgentService
    {
        /// <summary>
        /// Public cap of 1000, the same figure the ACK/NAK action descriptions below quote for
        /// their lists.
        /// </summary>
        public const int MAXNUMBEROFEVENTS = 1000;

        /// <summary>
        /// Random per-instance key under which GetCollectionConfiguration stores the
        /// RemoteConfiguration; SaveConfiguration removes it after writing the file so the next
        /// read rebuilds from the new file.
        /// </summary>
        private string _configurationCacheKey;

        /// <summary>
        /// Random per-instance key under which Source caches the result of InternalSource in _cache
        /// for DefaultCacheTime seconds.
        /// </summary>
        private string _sourceCacheKey;

        /// <summary>
        /// Set by casting the settings passed to the constructor; SaveConfiguration updates it
        /// through UpdateServiceSettingsFromModel, and Source reads its DefaultCacheTime.
        /// </summary>
        private ExtendedServiceSettings _settings;

        /// <summary>
        /// Per-instance LazyCache store holding the cached Source and the
        /// "{viewName}_{groupValues}" flags that let the ACK/NAK checks skip groups for 20 minutes.
        /// </summary>
        private IAppCache _cache;
        

        /// <summary>
        /// Gets all actions that Log Agent supports
        /// 1) Full interval
        /// 2) Partial interval
        /// 3) Ack/Nak
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns>API collection json</returns>
        public override ApiCollection Actions(string filter = "")
        {
            // Unauthenticated callers get the unauthorized response and no action list.
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }
            
            // The action list is wrapped as a multi-item collection and returned with an ETag.
            return Response_Ok_WithEtag(CreateCollection_MultipleOk(GetActions(filter)));
        }

        /// <summary>
        /// Chooses one Show/Edit action pair by substring tests on filter, in the order Full,
        /// Partial (plain or floating), Monthly, ACK/NAK; the first branch that matches wins. For
        /// example "Non Events - Partial Floating Interval" yields ShowPartialIntervalStatus and
        /// EditPartialInterval. A filter matching none of the texts, including the default empty
        /// string, returns an empty list.
        /// </summary>
        public static List<Action> GetActions(string filter = "")
        {
            List<VALRITO.Models.Generic.Mustache.Actions.Action> actions = new List<Action>();

            // Hidden fields carry the resource, category and application names back to the
            // handler; the partial and monthly handlers read the view name from applicationName
            // and the interval from resourceName.
            Field resourceName = new Field() { Name = "resourceName", FieldType = FieldType.HIDDEN, Description = "Name of the resource" };
            Field categoryName = new Field() { Name = "categoryName", FieldType = FieldType.HIDDEN, Description = "Name of the category" };
            Field applicationName = new Field() { Name = "applicationName", FieldType = FieldType.HIDDEN, Description = "Name of the application" };

            // Both actions of a branch share this same list instance.
            List<Field> flowParams = new List<Field>() { resourceName, categoryName, applicationName };

            if (filter.Contains("Non Events - Full Interval"))
            {
                // Each action Name equals the name of the method in this class that handles it,
                // and all use GET.
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("A0C6FA14-3E9B-46CE-95FD-B5DE6A2563F2"),
                    Name = "ShowFullIntervalStatus",
                    DisplayName = "Show Full Interval details",
                    Description = "Shows details of the Full Interval",
                    Method = "GET",
                    Fields = flowParams
                    
                });

                actions.Add(new Action
                {
                    ActionId = Guid.Parse("4C75DE17-61C1-4E7D-9744-C085EADFC1AB"),
                    Name = "EditFullInterval",
                    DisplayName = "Edit Full Interval",
                    Description = "Edit the Full Interval configuration",
                    Method = "GET",
                    Fields = flowParams
                });
            }
            else if (filter.Contains("Non Events - Partial Interval") || filter.Contains("Non Events - Partial Floating Interval"))
            {
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("BAA71163-F59D-451D-82C8-C268A3ABF38B"),
                    Name = "ShowPartialIntervalStatus",
                    DisplayName = "Show Partial Interval details",
                    Description = "Shows details of the Partial Interval",
                    Method = "GET",
                    Fields = flowParams
                });

                actions.Add(new Action
                {
                    ActionId = Guid.Parse("AC84A6DF-1A86-438B-AEE4-A8873DC0BA12"),
                    Name = "EditPartialInterval",
                    DisplayName = "Edit Partial Interval",
                    Description = "Edit the Partial Interval configuration",
                    Method = "GET",
                    Fields = flowParams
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
                    Fields = flowParams
                });

                actions.Add(new Action
                {
                    ActionId = Guid.Parse("A8F22A0D-391F-4399-B600-DF7C972E86E3"),
                    Name = "EditMonthlyInterval",
                    DisplayName = "Edit Monthly Interval",
                    Description = "Edit the Monthly Interval configuration",
                    Method = "GET",
                    Fields = flowParams
                });

            }
            else if (filter.Contains("Non Events - ACK/NAK"))
            {
                // Show pair only; ACK/NAK views have no Edit action here.
                actions.Add(new Action
                {
                    ActionId = Guid.Parse("191560A1-7012-4EEF-831D-9535ADAA529E"),
                    Name = "ShowMissingAckNaks",
                    DisplayName = "Show missing ACK/NAKs",
                    Description = "Shows a list of the last 1000 missing ACK/NAKs.",
                    Method = "GET",
                    Fields = flowParams
                });

                actions.Add(new Action
                {
                    ActionId = Guid.Parse("F0E53737-8D25-4CC9-8F41-4181373ABDA7"),
                    Name = "ShowDelayedAckNaks",
                    DisplayName = "Show delayed ACK/NAKs",
                    Description = "Shows a list of the last 1000 delayed ACK/NAKs.",
                    Method = "GET",
                    Fields = flowParams
                });

            }
            // May be empty when no filter text matched.
            return actions;
        }

        #region Full Interval

        /// <summary>
        /// Shows how many logs the view's full-interval search finds between now minus the
        /// configured TimeSpan and now. Here resourceName is the view name and is compared exactly,
        /// without URL decoding. The item carries the whole NonEventView, the formatted window, the
        /// search JSON for the log-view link and a mustache expression for that link.
        /// </summary>
        public ApiCollection ShowFullIntervalStatus(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                //resourceName should be the Non Event view name
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                // Exact, case-sensitive match; the first view with that name is used.
                NonEventView nonEventView = settingsModel.NonEventViews.Where(nev => nev.Name == resourceName).FirstOrDefault();
                if (nonEventView == null)
                {
                    // An unknown view becomes a 500 collection rather than an exception.
                    return Response_InternalServerError("500", "Error", string.Format("Non Event view '{0}' was not found", resourceName), null);
                }

                // -1 stays only if the search throws, and then the method rethrows, so callers see
                // a real count or an exception.
                long numberOfLogs = -1;

                try
                {
                    DateTime utcNow = DateTime.Now;
                    // The configured string is parsed as a TimeSpan, for example "1.00:00:00"
                    // gives one day so the window covers the last 24 hours; an unparsable value
                    // throws FormatException, which is logged below and rethrown.
                    DateTime fromTime = utcNow.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
                    // Adding a zero span keeps both window ends on the same single clock reading.
                    DateTime toTime = utcNow.Add(new TimeSpan(0, 0, 0));

                    string searchJson;
                    // FixUri builds the search URL for the window, with 0 as its group-count
                    // argument, and outputs the search JSON; DoFlowSearchCount runs that URL and
                    // returns the count.
                    numberOfLogs = FlowSearchHelper.DoFlowSearchCount(nonEventView, FlowSearchHelper.FixUri(nonEventView,
                       fromTime, toTime, 0, out searchJson));

                    // One item, rendered by the FullIntervalStatus template.
                    Collection collection = new Collection();
                    collection.Items = new List<Item>();
                    collection.Items.Add(new Item()
                    {
                        Data = new
                        {
                            Name = "Non Event: " + nonEventView.Name,
                            NumberOfLogs = numberOfLogs,
                            NonEventView = nonEventView,
                            SearchTimeSpan = new { FromDate = fromTime.ToFormatedDateTime(settingsModel.CultureInfo), ToDate = toTime.ToFormatedDateTime(settingsModel.CultureInfo) },
                            QueryJson = string.Format("{{'searchJson':'{0}' }}", searchJson.Replace("'", "\\'")),
                            LogviewQueryJson = string.Format("{{{{actionApi.href.logView({0}, logViewHrefSearchJson)}}}}", nonEventView.LogViewId)
                        }
                    });
                    collection.Template = GetTemplate("FullIntervalStatus");

                    return Response_Ok(collection);
                }
                catch (Exception ex)
                {
                    // Logs with the view name, then throw; keeps the original stack trace.
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                    throw;
                }
            }
            catch
            {
                // Rethrows unchanged, so failures reach the caller as exceptions, not as an error
                // collection.
                throw;
            }
        }

        /// <summary>
        /// Loads the embedded HTML resource "IM.MonitorAgent.NonEvents.Templates.{name}.html" from
        /// this assembly and wraps its text as the template's only data entry; "FullIntervalStatus"
        /// reads "IM.MonitorAgent.NonEvents.Templates.FullIntervalStatus.html". Renaming a template
        /// resource requires changing every name passed here.
        /// </summary>
        private static Template GetTemplate(string name)
        {
            Template template = new Template { data = new List<object> { EmbeddedResources.GetString(string.Format("IM.MonitorAgent.NonEvents.Templates.{0}.html", name),
                Assembly.GetAssembly(typeof(ServiceApi))) } };

            return template;
        }

        /// <summary>
        /// Builds the edit form for a full interval: the view name is URL-decoded before matching,
        /// the current count is shown, and every field the form needs is flattened into an
        /// anonymous object.
        /// </summary>
        public ApiCollection EditFullInterval(string resourceName, string categoryName, string applicationName)
        {
            //General configuration
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            NonEventView nonEventView = settingsModel.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(resourceName)).FirstOrDefault();

            long numberOfLogs = -1;
            // Unlike ShowFullIntervalStatus, a failed count is only logged; the form still renders
            // with NumberOfLogs -1.
            try
            {
                DateTime utcNow = DateTime.Now;
                DateTime fromTime = utcNow.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
                DateTime toTime = utcNow.Add(new TimeSpan(0, 0, 0));
                numberOfLogs = FlowSearchHelper.DoFlowSearchCount(nonEventView, FlowSearchHelper.
                    FixUri(nonEventView, fromTime, toTime, 0));
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
            }

            Collection collection = new Collection();
            collection.Items = new List<Item>();
            collection.Items.Add(new Item()
            {
                Data = new
                {
                    Name = "Non Event: " + nonEventView.Name,
                    NumberOfLogs = numberOfLogs,
                    NonEventView = new
                    {
                        Name = nonEventView.Name,
                        Description = nonEventView.Description,
                        TimespanAgo = nonEventView.TimeConfiguration.TimeSpan,
                        FullIntervallEvaluationEnabled = nonEventView.FullIntervallEvaluationEnabled ? "checked" : "",
                        FullIntervallEvaluationWarningMin = nonEventView.TimeConfiguration.Warning.Min,
                        FullIntervallEvaluationWarningMax = nonEventView.TimeConfiguration.Warning.Max,
                        FullIntervallEvaluationWarningLogText = nonEventView.TimeConfiguration.Warning.LogText,
                        FullIntervallEvaluationErrorMin = nonEventView.TimeConfiguration.Error.Min,
                        FullIntervallEvaluationErrorMax = nonEventView.TimeConfiguration.Error.Max,
                        FullIntervallEvaluationErrorLogText = nonEventView.TimeConfiguration.Error.LogText
                    }
                }
            });
            // Rendered by the FullIntervalEdit template.
            collection.Template = GetTemplate("FullIntervalEdit");

            var x = Response_Ok(collection);

            return x;
        }

        /// <summary>
        /// Applies the edited full-interval values to the view named by the URL-decoded
        /// resourceName and writes the whole settings model back. String arguments are URL-decoded;
        /// the integer thresholds are stored as given. Only the description, time span and
        /// warning/error limits and texts are written; the enabled flag and other view properties
        /// keep their stored values.
        /// </summary>
        public ApiCollection SaveFullInterval(string resourceName, string categoryName, string applicationName,
            string description, string timeSpan, int warningMin, int warningMax, string warningLogText, int errorMin,
            int errorMax, string errorLogText)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            NonEventView nonEventView = settingsModel.NonEventViews.Where(v => v.Name == WebUtility.UrlDecode(resourceName)).FirstOrDefault();

            // The model was just read from the file, so changes here affect only this copy until
            // WriteToSettingsFileJson persists it.
            if (nonEventView != null)
            {
                nonEventView.Description = WebUtility.UrlDecode(description);
                nonEventView.TimeConfiguration.TimeSpan = WebUtility.UrlDecode(timeSpan);
                nonEventView.TimeConfiguration.Warning.Min = warningMin;
                nonEventView.TimeConfiguration.Warning.Max = warningMax;
                nonEventView.TimeConfiguration.Warning.LogText = WebUtility.UrlDecode(warningLogText);
                nonEventView.TimeConfiguration.Error.Min = errorMin;
                nonEventView.TimeConfiguration.Error.Max = errorMax;
                nonEventView.TimeConfiguration.Error.LogText = WebUtility.UrlDecode(errorLogText);

                // Writes the entire model, not just this view.
                WriteToSettingsFileJson<SettingsModel>(settingsModel);

                Collection collection = new Collection();
                collection.Items = new List<Item>();
                // The response carries only a success flag, not the saved values.
                ExecutedActionMessage actionMessage = new ExecutedActionMessage()
                {
                    StatusOk = true
                };

                collection.Items.Add(new Item() { Data = actionMessage });

                return Response_Ok(collection);
            }
            else
            {
                // An unknown view name throws ArgumentException naming resourceName.
                throw new ArgumentException("Non Event view not found", "resourceName");
            }
        }

        #endregion
        #region Partial Interval

        /// <summary>
        /// Shows the count for one partial interval of a view: applicationName (URL-decoded)
        /// selects the view, resourceName selects the interval through
        /// GetPartialIntervalFromResourceName, and DoSearchForPartialInterval supplies both the
        /// count and the concrete start and end dates shown.
        /// </summary>
        public ApiCollection ShowPartialIntervalStatus(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                NonEventView nonEventView = settingsModel.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();

                // Returns null when neither the display name nor the parsed day/time text matches
                // an interval.
                PartialInterval partialInterval = GetPartialIntervalFromResourceName(resourceName, nonEventView);

                long numberOfLogs = -1;
                DateTimeInterval dateTimeinterval;
                try
                {
                    string searchJson;
                    // Fills dateTimeinterval and searchJson, which the item below needs.
                    numberOfLogs = DoSearchForPartialInterval(nonEventView, partialInterval, out dateTimeinterval, out searchJson);

                    Collection collection = new Collection();
                    collection.Items = new List<Item>();
                    collection.Items.Add(new Item()
                    {
                        Data = new
                        {
                            Name = "Non Event: " + nonEventView.Name + ", " + partialInterval.GetNameToDisplay(nonEventView),
                            NumberOfLogs = numberOfLogs,
                            SearchTimeSpan = new { FromDate = dateTimeinterval.Start.ToFormatedDateTime(settingsModel.CultureInfo), ToDate = dateTimeinterval.End.ToFormatedDateTime(settingsModel.CultureInfo) },
                            QueryJson = string.Format("{{'searchJson':'{0}' }}", searchJson.Replace("'", "\\'")),
                            LogviewQueryJson = string.Format("{{{{actionApi.href.logView({0}, logViewHrefSearchJson)}}}}", nonEventView.LogViewId)
                        }
                    });
                    collection.Template = GetTemplate("PartialIntervalStatus");

                    return Response_Ok(collection);
                }
                catch (Exception ex)
                {
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                    throw;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Turns a weekly partial interval into concrete dates. It takes the window now minus the
        /// view's full TimeSpan up to now and picks the anchor day inside it: for
        /// FloatingMultipleDays the last day from SourceManager.GetStartDayForMultipleDays,
        /// otherwise the last date DayOfWeekDateTimes returns for the interval's start weekday.
        /// LastOrDefault yields DateTime.MinValue when nothing is returned.
        /// SourceManager.CreatePartialIntervalSearchData turns the anchor into start and end times,
        /// which are searched and counted.
        /// </summary>
        private static long DoSearchForPartialInterval(NonEventView nonEventView, PartialInterval partialInterval, out DateTimeInterval dateTimeinterval, out string searchJsonOut)
        {
            // Placeholder; replaced by the JSON FixUri produces before the method returns.
            searchJsonOut = "null";
            long numberOfLogs = 0;
            DateTime now = DateTime.Now;
            DateTime utcNow = now;
            DateTime fromTime = utcNow.Subtract(TimeSpan.Parse(nonEventView.TimeConfiguration.TimeSpan));
            DateTime toTime = utcNow.Add(new TimeSpan(0, 0, 0));

            DateTime lastDayOfWeek;

            if (partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
            {
                lastDayOfWeek = SourceManager.GetStartDayForMultipleDays(now, fromTime, toTime, partialInterval).LastOrDefault();//fromTime no later than time span ago
            }
            else
            {
                lastDayOfWeek = VALRITO.Libraries.Common.Time.DateTimeHelper.DayOfWeekDateTimes(fromTime, toTime, partialInterval.Start.DayOfWeek).LastOrDefault();//fromTime no later than time span ago
            }

            if (partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
            {
                // Overwrites the interval's end weekday with the weekday of the computed anchor.
                // The object belongs to the loaded settings model, so EditPartialInterval later
                // shows this computed day as the selected end day.
                partialInterval.End.DayOfWeek = lastDayOfWeek.DayOfWeek;
            }
            // Reads the clock again instead of reusing now and passes the anchor date; the
            // returned start and end become both the search range and the out interval.
            PartialIntervalSearchData intervalData = SourceManager.CreatePartialIntervalSearchData(DateTime.Now, partialInterval, lastDayOfWeek);
            dateTimeinterval = new DateTimeInterval() { Start = intervalData.StartInterval, End = intervalData.EndInterval };

            string url, searchJson;
            url = FlowSearchHelper.FixUri(nonEventView, intervalData.StartInterval, intervalData.EndInterval, 0, out searchJson);
            searchJsonOut = searchJson;

            // Count of logs in the computed range.
            numberOfLogs = FlowSearchHelper.DoFlowSearchCount(nonEventView, url);

            return numberOfLogs;
        }

        /// <summary>
        /// Finds an interval first by its DisplayName through the Compare extension. Otherwise it
        /// parses resourceName: it drops the last character, keeps the text after the last single
        /// quote and splits on spaces, reading tokens 0, 1, 3 and 4 as start weekday, start time,
        /// end weekday and end time. For "View 'Monday 08:00 - Friday 17:00'" that gives Monday
        /// 08:00 to Friday 17:00, matched against the stored intervals. Returns null when nothing
        /// matches.
        /// </summary>
        private static PartialInterval GetPartialIntervalFromResourceName(string resourceName, NonEventView nonEventView)
        {
            PartialInterval partialInterval = nonEventView.TimeConfiguration.Intervals.FirstOrDefault(pi => pi.DisplayName.Compare(resourceName, false));
            if (partialInterval == null)
            {
                string resourceNameExchanged = resourceName;
                // With no quote in the name, LastIndexOf gives -1, so the next step keeps the
                // whole string without its last character.
                resourceNameExchanged = resourceNameExchanged.Substring(0, resourceNameExchanged.Length - 1);
                resourceNameExchanged = resourceNameExchanged.Substring(resourceNameExchanged.LastIndexOf(@"'") + 1);

                string[] dayOfWeekSplit = resourceNameExchanged.Split(' ');
                // Enum.Parse needs the exact English weekday name; other text throws, and fewer
                // than five tokens throws IndexOutOfRangeException.
                DayOfWeek startDayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dayOfWeekSplit[0]);
                DayOfWeek endDayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), dayOfWeekSplit[3]);

                var start = new DayTime() { DayOfWeek = startDayOfWeek, Time = dayOfWeekSplit[1] };
                var end = new DayTime() { DayOfWeek = endDayOfWeek, Time = dayOfWeekSplit[4] };

                partialInterval = nonEventView.TimeConfiguration.Intervals
                    .FirstOrDefault(pi => (pi.Start.DayOfWeek == start.DayOfWeek && pi.Start.Time == start.Time && pi.End.DayOfWeek == end.DayOfWeek && pi.End.Time == end.Time));
            }
            return partialInterval;
        }

        /// <summary>
        /// Builds the edit form for one partial interval, selected the same way as in
        /// ShowPartialIntervalStatus. The count is computed first; a failure is logged and leaves
        /// NumberOfLogs at -1. The start and end weekday drop-downs mark the stored day as
        /// selected, the type gets a readable label, and day flags and thresholds are flattened for
        /// the PartialIntervalEdit template.
        /// </summary>
        public ApiCollection EditPartialInterval(string resourceName, string categoryName, string applicationName)
        {
            //General configuration
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            NonEventView nonEventView = settingsModel.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();

            PartialInterval partialInterval = GetPartialIntervalFromResourceName(resourceName, nonEventView);

            long numberOfLogs = -1;
            try
            {
                DateTimeInterval dateTimeinterval;
                string searchJson;
                // For FloatingMultipleDays this call also rewrites partialInterval.End.DayOfWeek
                // before the drop-downs are built.
                numberOfLogs = DoSearchForPartialInterval(nonEventView, partialInterval, out dateTimeinterval, out searchJson);
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
            }

            // Keys equal the DayOfWeek enum values, Sunday 0 through Saturday 6, so they compare
            // directly with the casts below and post back as those numbers.
            var dayOfWeeks = new Dictionary<int, string>() { { 1, "Monday" }, { 2, "Tuesday" }, { 3, "Wednesday" }, { 4, "Thursday" }, { 5, "Friday" }, { 6, "Saturday" }, { 0, "Sunday" } };
            Collection collection = new Collection();
            collection.Items = new List<Item>();

            List<FormSelectValue> dayOfWeekStart = new List<FormSelectValue>();
            foreach (var kvp in dayOfWeeks)
            {
                dayOfWeekStart.Add(new FormSelectValue()
                {
                    DisplayValue = kvp.Value,
                    Value = kvp.Key.ToString(),
                    Title = kvp.Value,
                    Attributes = kvp.Key == (int)partialInterval.Start.DayOfWeek ? "selected" : ""
                });
            }
            List<FormSelectValue> dayOfWeekEnd = new List<FormSelectValue>();
            foreach (var kvp in dayOfWeeks)
            {
                dayOfWeekEnd.Add(new FormSelectValue()
                {
                    DisplayValue = kvp.Value,
                    Value = kvp.Key.ToString(),
                    Title = kvp.Value,
                    Attributes = kvp.Key == (int)partialInterval.End.DayOfWeek ? "selected" : ""
                });
            }

            // Type values other than Floating and FloatingMultipleDays get this default label.
            string typeName = "Default(evaluate whole interval)";
            if (partialInterval.Type == PartialIntervalType.Floating)
            {
                typeName = "Floating";
            }
            else if (partialInterval.Type == PartialIntervalType.FloatingMultipleDays)
            {
                typeName = "Floating multiple days";
            }

            collection.Items.Add(new Item()
            {
                Data = new
                {
                    Name = "Non Event: " + nonEventView.Name,
                    NumberOfLogs = numberOfLogs,
                    PartialInterval = new
                    {
                        Name = nonEventView.Name,
                        DisplayName = partialInterval.DisplayName ?? "",
                        DayOfWeekStart = dayOfWeekStart,
                        TimespanStart = partialInterval.Start.Time,
                        Type = typeName,
                        FloatingTimeSpan = partialInterval.FloatingTimeSpan,
                        FloatingTimeSpanTextBoxDisabled = partialInterval.Type != PartialIntervalType.Default ? true : false,
                        EndDayOfWeekTextBoxDisabled = partialInterval.Type == PartialIntervalType.FloatingMultipleDays ? true : false,
                        DaysOfWeek = new
                        {
                            Monday = partialInterval.DaysOfWeek.Monday ? "checked" : "",
                            Tuesday = partialInterval.DaysOfWeek.Tuesday ? "checked" : "",
                            Wednesday = partialInterval.DaysOfWeek.Wednesday ? "checked" : "",
                            Thursday = partialInterval.DaysOfWeek.Thursday ? "checked" : "",
                            Friday = partialInterval.DaysOfWeek.Friday ? "checked" : "",
                            Saturday = partialInterval.DaysOfWeek.Saturday ? "checked" : "",
                            Sunday = partialInterval.DaysOfWeek.Sunday ? "checked" : ""
                        },
                        DayOfWeekEnd = dayOfWeekEnd,
                        TimespanEnd = partialInterval.End.Time,
                        WarningMin = partialInterval.Warning.Min,
                        WarningMax = partialInterval.Warning.Max,
                        WarningLogText = partialInterval.Warning.LogText,
                        ErrorMin = partialInterval.Error.Min,
                        ErrorMax = partialInterval.Error.Max,
                        ErrorLogText = partialInterval.Error.LogText
                    }
                }
            });
            collection.Template = GetTemplate("PartialIntervalEdit");

            var x = Response_Ok(collection);

            return x;
        }

        /// <summary>
        /// Saves a partial interval posted as JSON in data. The original interval is found in the
        /// view named by applicationName, removed, updated field by field from the posted copy with
        /// URL-decoding of the strings, and added back, so it moves to the end of Intervals. The
        /// interval Type is not among the copied fields and keeps its stored value. The whole model
        /// is then written to the settings file.
        /// </summary>
        public ApiCollection SavePartialInterval(string resourceName, string categoryName, string applicationName,
             string data)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            // The posted JSON has to deserialize into a PartialInterval with Start, End, Warning
            // and Error present, since their members are read below.
            PartialInterval partialInterval = JsonConvert.DeserializeObject<PartialInterval>(data);
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            NonEventView nonEventView = settingsModel.NonEventViews.Where(v => v.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();
            // Looked up before the edit, so resourceName must describe the interval as currently
            // stored.
            PartialInterval originalPartialInterval = GetPartialIntervalFromResourceName(resourceName, nonEventView);

            //Remove original
            nonEventView.TimeConfiguration.Intervals.Remove(originalPartialInterval);

            #region Edit original
            // Whitespace-only names are treated like empty ones and stored as null.
            if (string.IsNullOrWhiteSpace(partialInterval.DisplayName))
            {
                partialInterval.DisplayName = null;//from webb i can only send string.Empty
            }
            else
            {
                partialInterval.DisplayName = WebUtility.
                   UrlDecode(partialInterval.DisplayName);
            }
            originalPartialInterval.DisplayName = partialInterval.DisplayName;

            if (string.IsNullOrWhiteSpace(partialInterval.FloatingTimeSpan))
            {
                // A blank floating span becomes a zero TimeSpan string.
                partialInterval.FloatingTimeSpan = "0.00:00:00";//from webb i can only send string.Empty
            }
            else
            {
                partialInterval.FloatingTimeSpan = WebUtility.
                    UrlDecode(partialInterval.FloatingTimeSpan);
            }
            // The posted DaysOfWeek object is assigned as is, replacing the stored one.
            originalPartialInterval.DaysOfWeek = partialInterval.DaysOfWeek;
            originalPartialInterval.FloatingTimeSpan = partialInterval.FloatingTimeSpan;
            originalPartialInterval.Start.DayOfWeek = partialInterval.Start.DayOfWeek;
            // Times arrive URL-encoded, so "08%3A00" becomes "08:00".
            originalPartialInterval.Start.Time = WebUtility
                .UrlDecode(partialInterval.Start.Time);
            originalPartialInterval.End.DayOfWeek = partialInterval.End.DayOfWeek;
            originalPartialInterval.End.Time = WebUtility
                .UrlDecode(partialInterval.End.Time);
            originalPartialInterval.Warning.Min = partialInterval.Warning.Min;
            originalPartialInterval.Warning.Max = partialInterval.Warning.Max;
            originalPartialInterval.Warning.LogText = WebUtility
                .UrlDecode(partialInterval.Warning.LogText);
            originalPartialInterval.Error.Min = partialInterval.Error.Min;
            originalPartialInterval.Error.Max = partialInterval.Error.Max;
            originalPartialInterval.Error.LogText = WebUtility
                .UrlDecode(partialInterval.Error.LogText);
            #endregion

            //Add edited
            nonEventView.TimeConfiguration.Intervals.Add(originalPartialInterval);

            WriteToSettingsFileJson<SettingsModel>(settingsModel);

            Collection collection = new Collection();
            collection.Items = new List<Item>();
            ExecutedActionMessage actionMessage = new ExecutedActionMessage()
            {
                StatusOk = true
            };

            collection.Items.Add(new Item() { Data = actionMessage });

            return Response_Ok(collection);
        }

        #endregion

        #region Monthly intervals

        /// <summary>
        /// Shows the count for one monthly interval: applicationName selects the view, resourceName
        /// is parsed into start and end days, SourceManager.GetDatesForMonthlyInterval turns them
        /// into dates around now, and those dates are searched and counted.
        /// </summary>
        public ApiCollection ShowMonthlyIntervalStatus(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                NonEventView nonEventView = settingsModel.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();

                // Returns null when no monthly interval has the parsed start and end day.
                MonthlyInterval monthlyInterval = GetMonthlyIntervalFromResourceName(resourceName, nonEventView);
                long numberOfLogs = -1;

                try
                {
                    DateTime now = DateTime.Now;
                    DateTimeInterval dateInterval = SourceManager.GetDatesForMonthlyInterval(now, monthlyInterval);
                    string searchJson;
                    numberOfLogs = DoSearchForMonthlyInterval(nonEventView, dateInterval, out searchJson);

                    Collection collection = new Collection();
                    collection.Items = new List<Item>();
                    collection.Items.Add(new Item()
                    {
                        Data = new
                        {
                            Name = "Non Event: " + nonEventView.Name,
                            NumberOfLogs = numberOfLogs,
                            SearchTimeSpan = new { FromDate = dateInterval.Start.ToFormatedDateTime(settingsModel.CultureInfo), ToDate = dateInterval.End.ToFormatedDateTime(settingsModel.CultureInfo) },
                            QueryJson = string.Format("{{'searchJson':'{0}' }}", searchJson.Replace("'", "\\'")),
                            LogviewQueryJson = string.Format("{{{{actionApi.href.logView({0}, logViewHrefSearchJson)}}}}", nonEventView.LogViewId)
                        }
                    });
                    collection.Template = GetTemplate("MonthlyIntervalStatus");

                    return Response_Ok(collection);

                }
                catch (Exception ex)
                {
                    LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
                    throw;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Counts logs between the interval's start and end, with 0 as the group-count argument,
        /// and returns the search JSON for the log-view link.
        /// </summary>
        private static long DoSearchForMonthlyInterval(NonEventView nonEventView, DateTimeInterval dateInterval, out string searchJsonOut)
        {

            long numberOfLogs = -1;

            numberOfLogs = FlowSearchHelper.DoFlowSearchCount(nonEventView, FlowSearchHelper.FixUri(nonEventView,
                dateInterval.Start, dateInterval.End, 0, out searchJsonOut));

            return numberOfLogs;
        }

        /// <summary>
        /// Recovers start and end days from resourceName: drop the last character, keep the text
        /// after the last single quote and split on " - ". A part with "day of month" is matched
        /// exactly against AddNegativDaySuffix for -1 down to -31 and gets that negative number, or
        /// 0 when none matches; any other part gives the integer before its first colon. For "View
        /// '5:00 - 20:00'" the days are 5 and 20. The first monthly interval with both days equal
        /// is returned, or null.
        /// </summary>
        private static MonthlyInterval GetMonthlyIntervalFromResourceName(string resourceName, NonEventView nonEventView)
        {
            string resourceNameConverted = resourceName;
            resourceNameConverted = resourceNameConverted.Substring(0, resourceNameConverted.Length - 1);
            resourceNameConverted = resourceNameConverted.Substring(resourceNameConverted.LastIndexOf(@"'") + 1);

            var splitted = resourceNameConverted.Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries);

            int sDay = 0;
            int eDay = 0;
            if (splitted[0].Contains("day of month"))
            {
                for (int i = -1; i >= -31; i--)
                {
                    if (SourceManager.AddNegativDaySuffix(i) == splitted[0])
                    {
                        sDay = i; break;
                    }
                }
            }
            else
            {
                // int.Parse throws when the text before the colon is not a number.
                sDay = int.Parse(splitted[0].Split(':')[0]);
            }

            // The last part is used as the end, so a single part gives the same start and end day.
            if (splitted[splitted.Length - 1].Contains("day of month"))
            {
                for (int i = -1; i >= -31; i--)
                {
                    if (SourceManager.AddNegativDaySuffix(i) == splitted[splitted.Length - 1])
                    {
                        eDay = i; break;
                    }
                }
            }
            else
            {
                eDay = int.Parse(splitted[splitted.Length - 1].Split(':')[0]);
            }

            MonthlyInterval monthlyInterval = nonEventView.MonthlyIntervals.Where(mi => mi.StartDay == sDay && mi.EndDay == eDay).FirstOrDefault();
            return monthlyInterval;
        }

        /// <summary>
        /// Builds the monthly edit form; a failed count is logged and leaves NumberOfLogs at -1,
        /// and the stored days and thresholds are passed to the MonthlyIntervalEdit template.
        /// </summary>
        public ApiCollection EditMonthlyInterval(string resourceName, string categoryName, string applicationName)
        {
            //General configuration
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            NonEventView nonEventView = settingsModel.NonEventViews.Where(nev => nev.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();

            MonthlyInterval monthlyInterval = GetMonthlyIntervalFromResourceName(resourceName, nonEventView);

            long numberOfLogs = -1;
            try
            {
                DateTime now = DateTime.Now;
                DateTimeInterval dateInterval = SourceManager.GetDatesForMonthlyInterval(now, monthlyInterval);
                string searchJson;
                numberOfLogs = DoSearchForMonthlyInterval(nonEventView, dateInterval, out searchJson);
            }
            catch (Exception ex)
            {
                LogError(string.Format("Failed to evaluate Non Event view '{0}'", nonEventView.Name), ex);
            }


            Collection collection = new Collection();
            collection.Items = new List<Item>();

            collection.Items.Add(new Item()
            {
                Data = new
                {
                    Name = "Non Event: " + nonEventView.Name,
                    NumberOfLogs = numberOfLogs,
                    MonthlyInterval = new
                    {
                        Name = nonEventView.Name,
                        StartDay = monthlyInterval.StartDay,
                        EndDay = monthlyInterval.EndDay,
                        WarningMin = monthlyInterval.Warning.Min,
                        WarningMax = monthlyInterval.Warning.Max,
                        WarningLogText = monthlyInterval.Warning.LogText,
                        ErrorMin = monthlyInterval.Error.Min,
                        ErrorMax = monthlyInterval.Error.Max,
                        ErrorLogText = monthlyInterval.Error.LogText
                    }
                }
            });
            collection.Template = GetTemplate("MonthlyIntervalEdit");

            var x = Response_Ok(collection);

            return x;
        }
        
        /// <summary>
        /// Updates a monthly interval in place after removing it and adds it back at the end of
        /// MonthlyIntervals, then writes the whole model. StartDay and EndDay are the lookup key,
        /// so after a change the interval is found only by a resource name built from the new days.
        /// </summary>
        public ApiCollection SaveMonthlyInterval(string resourceName, string categoryName, string applicationName,
            int startDay, int endDay, int warningMin, int warningMax, string warningLogText, int errorMin,
            int errorMax, string errorLogText)
        {
            if (!IsAuthenticated())
            {
                return Response_Unauthorized();
            }

            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            NonEventView nonEventView = settingsModel.NonEventViews.Where(v => v.Name == WebUtility.UrlDecode(applicationName)).FirstOrDefault();
            MonthlyInterval monthlyInterval = GetMonthlyIntervalFromResourceName(resourceName, nonEventView);

            // Removed first, then re-added after editing; the object itself is kept.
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

            WriteToSettingsFileJson<SettingsModel>(settingsModel);

            Collection collection = new Collection();
            collection.Items = new List<Item>();
            ExecutedActionMessage actionMessage = new ExecutedActionMessage()
            {
                StatusOk = true
            };

            collection.Items.Add(new Item() { Data = actionMessage });

            return Response_Ok(collection);

        }

        #endregion

        /// <summary>
        /// Lists ACK/NAK sequences of the named view that have a missing step. It searches from now
        /// minus SearchTimeSpan, in UTC, up to now, capped at SearchMaxNumberOfGroups groups, then
        /// checks each group's events with GetMissingAckNacks. With lazy loading every group is
        /// searched separately and groups whose cache flag exists are skipped. Any exception,
        /// including a missing view or an empty group-value list, is logged and returned as an OK
        /// response rendered with the Exception template.
        /// </summary>
        public ApiCollection ShowMissingAckNaks(string resourceName, string categoryName, string applicationName)
        {
            try
            {
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                AckNackView ackNackView = settingsModel.AckNackViews.Where(anv => anv.Name == resourceName).FirstOrDefault();

                //do search between with the max allowed timespan to start the actual search
                DateTimeOffset utcTimeNow = DateTime.UtcNow;
                DateTimeOffset fromTime = utcTimeNow.Subtract(ackNackView.SearchTimeSpan);
                DateTimeOffset toTime = utcTimeNow;

                string searchJson, url = FlowSearchHelper.FixUri(ackNackView, fromTime, toTime, ackNackView.SearchMaxNumberOfGroups, out searchJson);

                LogView logView = LogViewHelper.GetLogView(ackNackView);
                string groupByFields;

                // Throws when a group-by field from the URI no longer exists in the log view; the
                // outer catch turns that into the error page.
                groupByFields = GetGroupByFields(ackNackView, logView);

                InternalSearchResult internalSearchResult = 
                    FlowSearchHelper.DoFlowSearch(ackNackView, url, logView.GroupByLazyLoading);

                string flowBaseUrl = "/api/";
                // Keeps the URI up to the slash before "api/", matched without case, and appends
                // the message-type path: "X/api/Y" gives "X/Repository/MessageType/{0}". If
                // "/api/" is absent, IndexOf returns -1 and only the relative
                // "Repository/MessageType/{0}" remains.
                var flowUrl = ackNackView.URI.Substring(0, ackNackView.URI.ToLower().IndexOf(flowBaseUrl) + 1) + "Repository/MessageType/{0}";

               
                
                EventGroupListResult missingEventLogs = new EventGroupListResult()
                {
                    Title = string.Format("Transaction status history for Log View '{0}'", ackNackView.Name),
                    Description = ackNackView.Description,
                    SearchTimeSpan = new SearchTimeSpan() { FromDate = fromTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo), ToDate = toTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo) },
                    Groups = new List<GroupDetails>(),
                    LogViewIdHrefQuery = string.Format("{{'searchJson':'{0}' }}", searchJson.Replace("'", "\\'")),
                    LogViewIdHref = string.Format("{{{{actionApi.href.logView({0}, logViewHrefSearchJson)}}}}", ackNackView.LogViewId)
                };

                missingEventLogs.Settings = ConvertSettings(ackNackView);
                // One more table column when endpoints are matched and shown.
                missingEventLogs.ColSpan = ackNackView.EndPointMatching ? 5 : 4;
                missingEventLogs.ShowEndPoint = ackNackView.EndPointMatching;

                if (logView.GroupByLazyLoading)
                {
                    int counter = 0;
                    // Each lazy query is paired by position with LazyGroups[counter], so both
                    // lists must have the same order and length.
                    foreach (var searchQuery in internalSearchResult.SearchResultLazyGroupBySearchJson)
                    {
                        string values = "Missing";
                        if (internalSearchResult.LazyGroups[counter].Values.Count > 0)
                        {
                            // Group values are joined as "A | B | C"; a group with no values gets
                            // the label "Missing".
                            values = internalSearchResult.LazyGroups[counter].Values.Aggregate((p, n) => string.Format("{0} | {1}", p, n));
                        }
                        counter++;

                        string keyCheckNotify = string.Format("{0}_{1}", ackNackView.Name, values);

                        // A flag from a recent run means this group was evaluated as OK within the
                        // last 20 minutes, so its search is skipped.
                        if (_cache.Get<bool?>(keyCheckNotify) != null)
                        {
                            continue;
                        }

                        InternalSearchResult evResult = FlowSearchHelper.DoFlowSearch(ackNackView, searchQuery, false);
                        if (GetMissingAckNacks(evResult.Events, ackNackView, utcTimeNow, missingEventLogs, flowUrl, settingsModel, values, groupByFields))
                        {
                            // Only groups that came out OK are flagged; groups with problems are
                            // searched again on the next call.
                            _cache.Add(keyCheckNotify, true, DateTimeOffset.Now.AddMinutes(20));
                        }
                    }
                }
                else
                {
                    foreach (var group in internalSearchResult.Groups)
                    {
                        // Aggregate throws InvalidOperationException on a group with no values,
                        // which ends in the error page; non-lazy groups are neither cached nor
                        // skipped.
                        string values = group.Values.Aggregate((p, n) => string.Format("{0} | {1}", p, n));
                        GetMissingAckNacks(group.Events.ConvertAll(x => (FlowSearchResultEvent)x), ackNackView, utcTimeNow, missingEventLogs, flowUrl, settingsModel, values, groupByFields);
                    }
                }

               

                Collection collection = new Collection();
                collection.Items = new List<Item>();
                collection.Items.Add(new Item()
                {
                    Data = missingEventLogs
                });
                collection.Template = GetTemplate("AckNackMissingEvents");

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                LogError("Error while checking for missing ACK/NAKs for Log View", ex);
                Collection collection = new Collection();
                collection.Items = new List<Item>();
                collection.Items.Add(new Item()
                {
                    Data = new Error()
                    {
                        Message = ex.Message,
                        Title = "Error while checking for missing ACK/NAKs for Log View"
                    }
                });
                // Errors still come back as an OK response, with the message shown by the
                // Exception template.
                collection.Template = GetTemplate("Exception");

                return Response_Ok(collection);
            }
        }

        /// <summary>
        /// Walks one group's events through ackNackView.MatchingEvents. The first entry finds the
        /// start event; none gives false, a start on an ignored date gives true. Each later entry
        /// is searched and timed against deadlines from the previous found event. A late event is
        /// listed with the time beyond its limit, and the next step is then timed from that event.
        /// A missing one is listed as missing and ends the walk; only then is the group added and
        /// NumberOfEvents increased. Example: start 10:00, warning 1h, error 2h, now 12:30, step
        /// missing, so danger icon and "30m" over.
        /// </summary>
        private bool GetMissingAckNacks(List<FlowSearchResultEvent> events, AckNackView ackNackView, DateTimeOffset utcTimeNow,
            EventGroupListResult viewModel, string messageTypeUrlFormat, SettingsModel settingsModel, string groupByValues, string groupByFields)
        {
            bool isOk = true;

            // First() throws when MatchingEvents is empty.
            var matchedEvent = SourceManager.GetMatchedEvent(events,        //try to find next event in sequence
                    ackNackView.MatchingEvents.First(), ackNackView.EndPointMatching);

            // any events?
            if (matchedEvent == null)
            {
                // No start event: nothing is listed, and the false result keeps the group out of
                // the cache.
                return false;
            }

            // Kept unchanged for the total time, while startDateTime moves forward step by step.
            DateTime lastEventDateTime = matchedEvent.LogDateTime.UtcDateTime;

            // Returns true with nothing listed, so the caller flags the group for 20 minutes.
            if (SourceManager.SkipIfStartsOnThisDate(ackNackView, utcTimeNow, matchedEvent.LogDateTime.UtcDateTime))
            {
                //Skip if starts on this date
                return true;
            }


            DateTime startDateTime = matchedEvent.LogDateTime.UtcDateTime;

            GroupDetails detailsEventLog = new GroupDetails() { Events = new List<EventDetails>() };
            detailsEventLog.Values = groupByValues;
            detailsEventLog.Fields = groupByFields;
            detailsEventLog.Events.Add(new EventDetails()
            {
                LogDateTime = matchedEvent.LogDateTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo),
                MessageType = new { MessageTypeId = matchedEvent.MessageTypeId, Name = matchedEvent.MessageType == null ? matchedEvent.OriginalMessageTypeName : matchedEvent.MessageType.Name, Href = string.Format(messageTypeUrlFormat, matchedEvent.MessageTypeId) },
                EndPoint = new { Name = matchedEvent.EndPoint == null ? matchedEvent.EndpointName : matchedEvent.EndPoint.Name, Uri = matchedEvent.EndPoint == null ? matchedEvent.EndpointUri : matchedEvent.EndPoint.URI },
                SearchFieldValue = groupByValues
            });

            bool hasAddedGroup = false;
            FlowSearchResultEvent matchedEventEnd = null;

            foreach (var mEventWarErrTmp in ackNackView.MatchingEvents.Skip(1))
            {
                //find next matching event and compare some other parameters
                //ProcessLogId, EndPoint OR a DateTime span like 3 hours
                matchedEventEnd = SourceManager.GetMatchedEvent(events,    //try to find next event in sequence
                       mEventWarErrTmp, ackNackView.EndPointMatching);

                // Deadlines are measured from the previous step's event, not from the first one.
                DateTime timeSpanWarning = startDateTime.Add(mEventWarErrTmp.WarningTimeSpan);
                DateTime timeSpanError = startDateTime.Add(mEventWarErrTmp.ErrorTimeSpan);

                if (matchedEventEnd == null)
                {
                    // The group icon is set only once a deadline has passed; before that it keeps
                    // whatever it held.
                    if (utcTimeNow > timeSpanError)
                    {
                        detailsEventLog.Icon = "fa-times-circle ico-danger";
                    }
                    else if (utcTimeNow > timeSpanWarning)
                    {
                        detailsEventLog.Icon = "fa-exclamation-triangle ico-warning";
                    }

                    // Elapsed time from the previous event to now, trimmed by
                    // ScaleDateTimeDifference, then reduced by the limit passed, so it shows how
                    // far past the limit the step is.
                    TimeSpan timeSpanDiffNow = ScaleDateTimeDifference(startDateTime, utcTimeNow.DateTime);
                    string notePartial = "Event has not yet arrived";

                    if (utcTimeNow > timeSpanError)//Error
                    {
                        isOk = false;
                        timeSpanDiffNow = timeSpanDiffNow.Subtract(mEventWarErrTmp.ErrorTimeSpan);
                        detailsEventLog.TimeDifference = timeSpanDiffNow.ToReadableString(0);
                    }
                    else if (utcTimeNow > timeSpanWarning)//Warning
                    {
                        isOk = false;
                        timeSpanDiffNow = timeSpanDiffNow.Subtract(mEventWarErrTmp.WarningTimeSpan);
                        detailsEventLog.TimeDifference = timeSpanDiffNow.ToReadableString(0);
                    }
                    else
                    {
                        // Neither deadline has passed yet, so no overdue time is shown.
                        detailsEventLog.TimeDifference = "";
                        notePartial = "Still waiting for event";
                    }

                    detailsEventLog.Events.Add(new EventDetails()
                    {
                        EventIcon = detailsEventLog.Icon,
                        MessageType = new { Name = mEventWarErrTmp.MessageType },
                        Note = notePartial,
                        EventTimeDifference = detailsEventLog.TimeDifference,
                        IsMissing = "missing-event"
                    });

                    if (!hasAddedGroup)
                    {
                        viewModel.Groups.Add(detailsEventLog);
                        hasAddedGroup = true;
                    }

                    viewModel.NumberOfEvents++;
                    // Later steps are not checked once one is missing.
                    break;
                }
                else
                {
                    string note = string.Empty;
                    string icon = string.Empty;
                    string diff = string.Empty;

                    // Since either condition counts, any arrival after the warning deadline is
                    // late; the excess is measured against the error limit when that was also
                    // passed, otherwise against the warning limit.
                    if (matchedEventEnd.LogDateTime.UtcDateTime > timeSpanError || matchedEventEnd.LogDateTime.UtcDateTime > timeSpanWarning)
                    {
                        note = "Event arrived late";
                        icon = "fa-exclamation-triangle ico-warning";
                        isOk = false;
                        TimeSpan timeSpanDiff = ScaleDateTimeDifference(startDateTime, matchedEventEnd.LogDateTime.UtcDateTime);

                        if (matchedEventEnd.LogDateTime.UtcDateTime > timeSpanError)
                        {
                            timeSpanDiff = timeSpanDiff.Subtract(mEventWarErrTmp.ErrorTimeSpan);
                        }
                        else
                        {
                            //Warning status
                            timeSpanDiff = timeSpanDiff.Subtract(mEventWarErrTmp.WarningTimeSpan);
                        }
                        diff = timeSpanDiff.ToReadableString(0);
                    }

                    detailsEventLog.Events.Add(new EventDetails()
                    {
                        EventIcon = icon,
                        LogDateTime = matchedEventEnd.LogDateTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo),
                        MessageType = new { MessageTypeId = matchedEventEnd.MessageTypeId, Name = matchedEventEnd.MessageType == null ? matchedEventEnd.OriginalMessageTypeName : matchedEventEnd.MessageType.Name, Href = string.Format(messageTypeUrlFormat, matchedEventEnd.MessageTypeId) },
                        EndPoint = new { Name = matchedEventEnd.EndPoint == null ? matchedEventEnd.EndpointName : matchedEventEnd.EndPoint.Name, Uri = matchedEventEnd.EndPoint == null ? matchedEventEnd.EndpointUri : matchedEventEnd.EndPoint.URI },
                        SearchFieldValue = groupByValues,
                        Note = note,
                        EventTimeDifference = diff
                    });

                    // The next step's deadlines start from this event.
                    startDateTime = matchedEventEnd.LogDateTime.UtcDateTime;
                }
            }

            // A total is only shown when there are three or more matching events; it runs from the
            // start event to now.
            if (ackNackView.MatchingEvents.Count > 2)
            {
                TimeSpan timeDiffTotal = ScaleDateTimeDifference(lastEventDateTime, utcTimeNow.DateTime);
                detailsEventLog.TimeDifferenceTotal = timeDiffTotal.ToReadableString(0);
            }

            // Also true when MatchingEvents has a single entry, since the loop never runs and the
            // method then returns false.
            if (matchedEventEnd == null)
            {
                isOk = false;
            }
            return isOk;
        }
               
        /// <summary>
        /// Get the grouped fields
        /// </summary>
        /// <param name="ackNackView">The ACK/NAK log view</param>
        /// <param name="logView">The logview JSON from LA repository</param>
        /// <returns></returns>
        private static string GetGroupByFields(AckNackView ackNackView, LogView logView)
        {
            List<DisplayField> flowResultColumns = LogViewHelper.GetLogViewFields(ackNackView);

            List<DisplayField> groupByDisplayFields = new List<DisplayField>();
            string concatenatedFields = "";

            if (logView.LockGroupByFields && logView.GroupByFields != null && logView.GroupByFields.Count > 0)
            {
            }
            else
            {
                List<FlowSearchGroupBy> groupByFields = FlowSearchHelper.GetGroupBy(ackNackView.URI);

                foreach(var groupBy in groupByFields)
                {
                    if (!string.IsNullOrWhiteSpace(concatenatedFields))
                    {
                        concatenatedFields += " | ";
                    }

                    if (groupBy.Type == FilterType.EventDetail)
                    {
                        DisplayField field = flowResultColumns.FirstOrDefault(df => df.DisplayFieldType == DisplayFieldType.EventDetail && df.EventDetail.EventDetailId == (int)groupBy.Id);
                        if (field== null)
                        {
                            throw new Exception("The Group by field is no longer available in the Log View, please update the Log View API URI");
                        }
                        groupByDisplayFields.Add(field);
                        concatenatedFields += field.EventDetail.Name;
                    }
                    else if (groupBy.Type == FilterType.SearchField)
                    {
                        DisplayField field = flowResultColumns.FirstOrDefault(df => df.DisplayFieldType == DisplayFieldType.SearchField && df.SearchField.SearchFieldId == (int)groupBy.Id);
                        if (field == null)
                        {
                            throw new Exception("The Group by field is no longer available in the Log View, please update the Log View API URI");
                        }
                        groupByDisplayFields.Add(field);
                        concatenatedFields += field.SearchField.Name;
                    }
                }

            }      

            return concatenatedFields;
        }

        /// <summary>
        /// Builds the settings rows shown with the results: the first matching event is the start
        /// and has no limits, so it gets only message type and endpoint; each later one also gets
        /// readable warning and error spans.
        /// </summary>
        private static List<object> ConvertSettings(AckNackView ackNackView)
        {
            List<object> settingsMissing = new List<object>();
            int counter = 0;

            foreach (var me in ackNackView.MatchingEvents)
            {
                if (counter > 0)
                {
                    settingsMissing.Add(new
                    {
                        MessageType = me.MessageType,
                        EndPointId = me.EndPointId,
                        WarningTimeSpan = me.WarningTimeSpan.ToReadableString(0),
                        ErrorTimeSpan = me.ErrorTimeSpan.ToReadableString(0)
                    });
                }
                else
                {
                    settingsMissing.Add(new
                    {
                        MessageType = me.MessageType,
                        EndPointId = me.EndPointId
                    });
                }
                counter++;
            }

            return settingsMissing;
        }

        /// <summary>
        /// Lists ACK/NAK sequences with late steps, using the same search, grouping, caching and
        /// error handling as ShowMissingAckNaks but evaluating each group with GetDelayedAckNacks
        /// and labelling groups without values "Delayed".
        /// </summary>
        public ApiCollection ShowDelayedAckNaks(string resourceName, string categoryName, string applicationName)
        {
            //the event is delayed if the time stamp of the transaction progresses over the allocated time.
            try
            {
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                AckNackView ackNackView = settingsModel.AckNackViews.Where(anv => anv.Name == resourceName).FirstOrDefault();

                //do search between with the max allowed timespan to start the actual search
                DateTimeOffset utcTimeNow = DateTime.UtcNow;
                DateTimeOffset fromTime = utcTimeNow.Subtract(ackNackView.SearchTimeSpan);
                DateTimeOffset toTime = utcTimeNow;

                string searchJson, url = FlowSearchHelper.FixUri(ackNackView, fromTime, toTime, ackNackView.SearchMaxNumberOfGroups, out searchJson);

                LogView logView = LogViewHelper.GetLogView(ackNackView);

                InternalSearchResult internalSearchResult = FlowSearchHelper.DoFlowSearch(ackNackView, url, logView.GroupByLazyLoading);

                string flowBaseUrl = "/api/";
                var flowUrl = ackNackView.URI.Substring(0, ackNackView.URI.ToLower().IndexOf(flowBaseUrl) + 1) + "Repository/MessageType/{0}";
                string groupByFields = GetGroupByFields(ackNackView, logView);

                EventGroupListResult delayedEventLogs = new EventGroupListResult()
                {
                    Title = string.Format("Delayed transaction for Log View '{0}'", ackNackView.Name),
                    Description = ackNackView.Description,
                    SearchTimeSpan = new SearchTimeSpan() { FromDate = fromTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo), ToDate = toTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo) },
                    Groups = new List<GroupDetails>(),
                    LogViewIdHrefQuery = string.Format("{{'searchJson':'{0}' }}", searchJson.Replace("'", "\\'")),
                    LogViewIdHref = string.Format("{{{{actionApi.href.logView({0}, logViewHrefSearchJson)}}}}", ackNackView.LogViewId)
                };
                delayedEventLogs.Settings = ConvertSettings(ackNackView);
                delayedEventLogs.ColSpan = ackNackView.EndPointMatching ? 5 : 4;
                delayedEventLogs.ShowEndPoint = ackNackView.EndPointMatching;

                if (logView.GroupByLazyLoading)
                {
                    int counter = 0;
                    foreach (var searchQuery in internalSearchResult.SearchResultLazyGroupBySearchJson)
                    {
                        string values = "Delayed";
                        if (internalSearchResult.LazyGroups[counter].Values.Count > 0)
                        {
                            values = internalSearchResult.LazyGroups[counter].Values.Aggregate((p, n) => string.Format("{0} | {1}", p, n));
                        }
                        counter++;

                        string keyCheckNotify = string.Format("{0}_{1}", ackNackView.Name, values);

                        if (_cache.Get<bool?>(keyCheckNotify) != null)
                        {
                            continue;
                        }

                        InternalSearchResult evResult = FlowSearchHelper.DoFlowSearch(ackNackView, searchQuery, false);
                        // Cached only when every step arrived in time or the sequence started on
                        // an ignored date.
                        if (GetDelayedAckNacks(evResult.Events, ackNackView, utcTimeNow, delayedEventLogs, flowUrl, settingsModel, values, groupByFields))
                        {
                            _cache.Add(keyCheckNotify, true, DateTimeOffset.Now.AddMinutes(20));
                        }
                    }
                }
                else
                {
                    foreach(var group in internalSearchResult.Groups)
                    {
                        string values = group.Values.Aggregate((p, n) => string.Format("{0} | {1}", p, n));
                        GetDelayedAckNacks(group.Events.ConvertAll(x=>(FlowSearchResultEvent)x), ackNackView, utcTimeNow, delayedEventLogs, flowUrl, settingsModel, values, groupByFields);
                    }
                }
                Collection collection = new Collection();
                collection.Items = new List<Item>();
                collection.Items.Add(new Item()
                {
                    Data = delayedEventLogs
                });
                collection.Template = GetTemplate("AckNackDelayedEvents");

                return Response_Ok(collection);
            }
            catch (Exception ex)
            {
                LogError("Error while checking for delayed ACK/NAKs for Log View", ex);
                Collection collection = new Collection();
                collection.Items = new List<Item>();
                collection.Items.Add(new Item()
                {
                    Data = new Error()
                    {
                        Message = ex.Message,
                        Title = "Error while checking for delayed ACK/NAKs for Log View"
                    }
                });
                collection.Template = GetTemplate("Exception");

                return Response_Ok(collection);
            }
        }

        /// <summary>
        /// Like GetMissingAckNacks, but judges only the events that did arrive. A step with no
        /// matching event is passed over without an entry, and the next step is timed from the last
        /// found event. A found event after its warning deadline is listed as late with the full
        /// time since the previous event, the group is added once and NumberOfEvents grows by one
        /// per late step. An error sets the group icon; a warning sets it only if no icon is set
        /// yet. Returns false when a step was late or the last step had no match.
        /// </summary>
        private bool GetDelayedAckNacks(List<FlowSearchResultEvent> events, AckNackView ackNackView, DateTimeOffset utcTimeNow, EventGroupListResult viewModel,
            string messageTypeUrlFormat, SettingsModel settingsModel, string groupByValues, string groupByFields)
        {
            bool isOk = true;

            //find next event in sequence
            var matchedEvent = SourceManager.GetMatchedEvent(events, 
                ackNackView.MatchingEvents.First(), ackNackView.EndPointMatching);

            // any events?
            if (matchedEvent == null)
            {
                return false;
            }

            DateTime startDateTime = matchedEvent.LogDateTime.UtcDateTime;

            if (SourceManager.SkipIfStartsOnThisDate(ackNackView, utcTimeNow, matchedEvent.LogDateTime.UtcDateTime))
            {
                //Skip if starts on this date
                return true;
            }

            GroupDetails detailsEventLog = new GroupDetails() { Events = new List<EventDetails>() };
            detailsEventLog.Values = groupByValues;
            detailsEventLog.Fields = groupByFields;
            detailsEventLog.Events.Add(new EventDetails()
            {
                LogDateTime = matchedEvent.LogDateTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo),
                MessageType = new { MessageTypeId = matchedEvent.MessageTypeId, Name = matchedEvent.MessageType == null ? matchedEvent.OriginalMessageTypeName : matchedEvent.MessageType.Name, Href = string.Format(messageTypeUrlFormat, matchedEvent.MessageTypeId) },
                EndPoint = new { Name = matchedEvent.EndPoint == null ? matchedEvent.EndpointName : matchedEvent.EndPoint.Name, Uri = matchedEvent.EndPoint == null ? matchedEvent.EndpointUri : matchedEvent.EndPoint.URI },
                SearchFieldValue = groupByValues
            });

            bool hasAddedGroup = false;
            // Holds the last step's result, so only the final step decides the missing check after
            // the loop.
            FlowSearchResultEvent matchedEventTmp = null;

            foreach (var mEventWarErrTmp in ackNackView.MatchingEvents.Skip(1))
            {
                //find next matching event and compare some other parameters
                //ProcessLogId, EndPoint OR a DateTime span like 3 hours
                matchedEventTmp = SourceManager.GetMatchedEvent(events,
                       mEventWarErrTmp, ackNackView.EndPointMatching);

                DateTime timeSpanWarning = startDateTime.Add(mEventWarErrTmp.WarningTimeSpan);
                DateTime timeSpanError = startDateTime.Add(mEventWarErrTmp.ErrorTimeSpan);

                if (matchedEventTmp != null)
                {
                    if (matchedEventTmp.LogDateTime.UtcDateTime > timeSpanError || matchedEventTmp.LogDateTime.UtcDateTime > timeSpanWarning)
                    {
                        isOk = false;
                        // Default that both branches below replace.
                        string icon = "fa-times-circle ico-danger";

                        if (matchedEventTmp.LogDateTime.UtcDateTime > timeSpanError)//Error
                        {
                            icon = "fa-times-circle ico-danger";
                            detailsEventLog.Icon = "fa-times-circle ico-danger";
                        }
                        else if (matchedEventTmp.LogDateTime.UtcDateTime > timeSpanWarning)//Warning
                        {
                            icon = "fa-exclamation-triangle ico-warning";
                            if (string.IsNullOrWhiteSpace(detailsEventLog.Icon))
                            {
                                detailsEventLog.Icon = "fa-exclamation-triangle ico-warning";
                            }
                        }

                        TimeSpan timeSpanDiff = ScaleDateTimeDifference(startDateTime, matchedEventTmp.LogDateTime.UtcDateTime);
                        if (!hasAddedGroup)
                        {
                            viewModel.Groups.Add(detailsEventLog);
                            hasAddedGroup = true;
                        }
                        detailsEventLog.Events.Add(new EventDetails()
                        {
                            EventIcon = icon,
                            LogDateTime = matchedEventTmp.LogDateTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo),
                            MessageType = new { MessageTypeId = matchedEventTmp.MessageTypeId,Name = matchedEventTmp.MessageType == null ? matchedEventTmp.OriginalMessageTypeName : matchedEventTmp.MessageType.Name, Href = string.Format(messageTypeUrlFormat, matchedEventTmp.MessageTypeId) },
                            EndPoint = new { Name = matchedEventTmp.EndPoint == null ? matchedEventTmp.EndpointName : matchedEventTmp.EndPoint.Name, Uri = matchedEventTmp.EndPoint == null ? matchedEventTmp.EndpointUri : matchedEventTmp.EndPoint.URI },
                            SearchFieldValue = groupByValues,
                            EventTimeDifference = timeSpanDiff.ToReadableString(0),
                            Note = "Event arrived late"
                        });

                        viewModel.NumberOfEvents++;
                    }
                    else
                    {
                        detailsEventLog.Events.Add(new EventDetails()
                        {
                            LogDateTime = matchedEventTmp.LogDateTime.LocalDateTime.ToFormatedDateTime(settingsModel.CultureInfo),
                            MessageType = new { MessageTypeId = matchedEventTmp.MessageTypeId, Name = matchedEventTmp.MessageType == null ? matchedEventTmp.OriginalMessageTypeName : matchedEventTmp.MessageType.Name, Href = string.Format(messageTypeUrlFormat, matchedEventTmp.MessageTypeId) },
                            EndPoint = new { Name = matchedEventTmp.EndPoint == null ? matchedEventTmp.EndpointName : matchedEventTmp.EndPoint.Name, Uri = matchedEventTmp.EndPoint == null ? matchedEventTmp.EndpointUri : matchedEventTmp.EndPoint.URI },
                            SearchFieldValue = groupByValues
                        });
                    }
                    startDateTime = matchedEventTmp.LogDateTime.UtcDateTime;
                }
            }

            if (matchedEventTmp == null)
            {
                isOk = false;
            }
            if (ackNackView.MatchingEvents.Count > 2)
            {
                // Total time from the start event to the last event found, not to now.
                TimeSpan timeDiffTotal = ScaleDateTimeDifference(matchedEvent.LogDateTime.UtcDateTime, startDateTime);
                detailsEventLog.TimeDifferenceTotal = timeDiffTotal.ToReadableString(0);
            }

            return isOk;
        }

        /// <summary>
        /// Returns the time between two moments with precision trimmed by components: if the hours
        /// component exceeds 2, the seconds component is removed; if the minutes component exceeds
        /// 2, the milliseconds component is removed. 3h05m42.5s becomes 3h05m00s. Only components
        /// are tested, so 1 day 1 hour is left as is, and negative spans are never trimmed.
        /// </summary>
        private static TimeSpan ScaleDateTimeDifference(DateTime lastEventDateTime, DateTime nextEventDateTime)
        {
            TimeSpan timeSpanDiff = nextEventDateTime - lastEventDateTime;
            if (timeSpanDiff.Hours > 2)
            {
                timeSpanDiff = timeSpanDiff - new TimeSpan(0, 0, 0, timeSpanDiff.Seconds);
            }
            if (timeSpanDiff.Minutes > 2)
            {
                timeSpanDiff = timeSpanDiff - new TimeSpan(0, 0, 0, 0, timeSpanDiff.Milliseconds);
            }

            return timeSpanDiff;
        }
                
        #region Constructors

        /// <summary>
        /// Passes everything to the base class, then casts the settings to ExtendedServiceSettings,
        /// which throws InvalidCastException for any other type. Each instance gets new random
        /// cache keys and its own cache, so cached data is not shared between instances.
        /// </summary>
        public ServiceApi(string version, ref ApiConnection apiConnection,
            string currentUser, ref IServiceSettings settings)
            : base(version, ref apiConnection, currentUser, ref settings, typeof(ServiceApi))
        {
            _settings = (ExtendedServiceSettings)settings;
            _configurationCacheKey = Guid.NewGuid().ToString();
            _sourceCacheKey = Guid.NewGuid().ToString();
            _cache = new CachingService(new CacheProvider());
        }
        #endregion

        /// <summary>
        /// Get the Non Event view configuration checksum mathing version 1.2
        /// </summary>
        /// <returns>The checksum</returns>
        public override ApiCollection Configuration()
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
                return Response_InternalServerError("500", "Failed to load settings", "See log for more details", null);
            }
        }

        /// <summary>
        /// Save the Non Event view configuration matching version 1.2
        /// </summary>
        /// <param name="settings">The settings</param>
        /// <returns>The checksum</returns>
        public override ApiCollection SaveConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }
            
                SettingsModel Settingsmodel = LoadSettings(settings);

                // verify that the settings are correct, maybe add some properties checks
                List<Error> errors;

                if (!VerifyConfiguration(Settingsmodel, out errors))
                {
                    return Response_BadRequest("400", "Error in configuration", "Correct the errors and save again", errors);
                }

                // Also sets DefaultCacheTime to 10 on the live settings, which later Source calls
                // use.
                Settingsmodel = UpdateServiceSettingsFromModel(ref _settings, Settingsmodel);

                foreach (var ackNackView in Settingsmodel.AckNackViews)
                {
                    // Runs before the file is written.
                    CachingServiceExtension.Invalidate(_cache, string.Format("{0}_", ackNackView.Name));
                }

                WriteToSettingsFileJson<SettingsModel>(Settingsmodel);

                // A different cache from _cache; the configuration collection is kept there.
                VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();
                cache.Remove(_configurationCacheKey);

                return Response_Ok(GetCollectionConfiguration());
            }
            catch (Exception ex)
            {
                LogError("Failed to save settings", ex);
                return Response_InternalServerError("500", "Error while saving settings", string.Format("See log for more details : {0}", ex.Message), null);
            }
        }
               
        /// <summary>
        /// Checks only that each non-event view's full-interval TimeSpan parses; the first failure
        /// adds one error and returns false at once, so later views are not checked. For example
        /// "abc" fails while "1.00:00:00" passes. An exception while checking a view is caught and
        /// that view counts as valid.
        /// </summary>
        private bool VerifyConfiguration(SettingsModel settingsModel, out List<Error> errors)
        {
            errors = new List<Error>();

            foreach (var nonEventView in settingsModel.NonEventViews)
            {
                try
                {
                    TimeSpan timeSpan;
                    if (!TimeSpan.TryParse(nonEventView.TimeConfiguration.TimeSpan, out timeSpan))
                    {
                        errors.Add(new Error()
                        {
                            Code = "NE-TS-001",
                            Title = "Error in time span for full interval",
                            Message = string.Format("The Non Events '{0}', full interval {1} is not a valid time span", nonEventView.Name, nonEventView.TimeConfiguration.TimeSpan)
                        });

                        return false;
                    }
                }
                catch { }
            }

            return true;
        }

        /// <summary>
        /// Returns the source from _cache, building it with InternalSource only on a miss; the
        /// entry expires DefaultCacheTime seconds after it is added. Failures are logged and
        /// rethrown.
        /// </summary>
        public Source Source()
        {
            if (!IsAuthenticated())
            {
                return Source_Unauthorized();
            }
            
            try
            {
                return Source_Ok_WithEtag(_cache.GetOrAdd(_sourceCacheKey, () => InternalSource(), DateTimeOffset.Now.AddSeconds(_settings.DefaultCacheTime)));
            }
            catch (Exception ex)
            {
                LogError("Failed to return source", ex);
                throw ex;
            }
        }
        
        /// <summary>
        /// Builds the source from the settings file as it is at the time of the call, using a new
        /// SourceManager each time.
        /// </summary>
        private Source InternalSource()
        {
            Source source;
            SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
            SourceManager sourceManager = new SourceManager(_settings, settingsModel);

            source = sourceManager.GetSource();
            return source;
        }

        private static SettingsModel LoadSettings(string jsonSettings)
        {
            return RefreshToLatestVersion(JsonConvert.DeserializeObject<SettingsModel>(jsonSettings));
        }

        /// <summary>
        /// Fills missing lists and nested objects with empty defaults and upgrades the version step
        /// by step: "1.0" becomes "1.1" with culture "sv-SE", then matches the "1.1" test and
        /// becomes "1.2", so one call takes a 1.0 model to 1.2. A null or unknown version is left
        /// unchanged. Monthly intervals are not handled here; UpdateServiceSettingsFromModel fills
        /// them.
        /// </summary>
        private static SettingsModel RefreshToLatestVersion(SettingsModel settingsModel)
        {
            if(settingsModel.AckNackViews == null)
            {
                settingsModel.AckNackViews = new List<AckNackView>();
            }
            if(settingsModel.NonEventViews == null)
            {
                settingsModel.NonEventViews = new List<NonEventView>();
            }

            //Moves from 1.0 to 1.1
            if (string.Compare(settingsModel.Version, "1.0") == 0)
            {
                settingsModel.Version = "1.1";
                settingsModel.CultureInfo = "sv-SE";
            }

            //Moves from 1.1 to 1.2
            if (string.Compare(settingsModel.Version, "1.1") == 0)
            {
                settingsModel.Version = "1.2";
            }

            if (settingsModel.AckNackViews == null)
            {
                settingsModel.AckNackViews = new List<AckNackView>();
            }
            if (settingsModel.NonEventViews == null)
            {
                settingsModel.NonEventViews = new List<NonEventView>();
            }
            foreach (var ackNack in settingsModel.AckNackViews)
            {
                if(ackNack.MatchingEvents == null)
                {
                    ackNack.MatchingEvents = new List<MatchingEvent>();
                }
                if(ackNack.IgnoreDates == null)
                {
                    ackNack.IgnoreDates = new List<IgnoreDate>();
                }
            }

            foreach (var nonEvent in settingsModel.NonEventViews)
            {
                if(nonEvent.TimeConfiguration == null)
                {
                    nonEvent.TimeConfiguration = new NonEventTimeConfiguration();
                }
                if(nonEvent.TimeConfiguration.Intervals == null)
                {
                    nonEvent.TimeConfiguration.Intervals = new List<PartialInterval>();
                }
                // Older partial intervals may lack day flags; EditPartialInterval reads them
                // without null checks.
                foreach (var pi in nonEvent.TimeConfiguration.Intervals)
                {
                    if(pi.DaysOfWeek == null)
                    {
                        pi.DaysOfWeek = new DaysOfWeek();
                    }
                }
            }

            return settingsModel;
        }

        

        /// <summary>
        /// Returns the configuration as one item holding the settings JSON without indentation and
        /// its schema. The object is kept in the API cache under _configurationCacheKey for
        /// DefaultCacheTime and rebuilt from the settings file only on a miss, so file changes made
        /// elsewhere appear only after expiry or SaveConfiguration.
        /// </summary>
        private Collection GetCollectionConfiguration()
        {
            VALRITO.Libraries.Api.Extentions.Cache cache = new VALRITO.Libraries.Api.Extentions.Cache();
            RemoteConfiguration jSonConfiguration = (RemoteConfiguration)cache.Get(_configurationCacheKey);

            if (jSonConfiguration == null)
            {
                jSonConfiguration = new RemoteConfiguration();
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                JObject settingsObject = JObject.FromObject(settingsModel);
                jSonConfiguration.Settings = settingsObject.ToString(Formatting.None);

                jSonConfiguration.Schema = RemoteConfigJsonHelper.GetSchema();
                cache.Add(_configurationCacheKey, jSonConfiguration,
                    VALRITO.Libraries.Api.Extentions.CachePriority.Default, _settings.DefaultCacheTime);
            }
            
            //Hardcoded as we don't use any container object. Single config file
            Collection collection = new Collection();
            // Stamped with the API version this instance was created with.
            collection.Version = _version;
            collection.Items = new List<Item>();
            var item = new Item();
            item.Data = jSonConfiguration;

            collection.Items.Add(item);

            return collection;
        }
        
        /// <summary>
        /// Update the current model settings from webb
        /// </summary>
        /// <param name="settings">The settings saved as metadata</param>
        /// <param name="settingsModel">Posted Log Agent model configuration from Webb</param>
        /// <returns>The new checksum metadata to save </returns>
        public static SettingsModel UpdateServiceSettingsFromModel(ref ExtendedServiceSettings settings, SettingsModel settingsModel)
        {
            //Update settings meta data
            settings.Environment = settingsModel.Environment;
            settings.EnableDebugOutput = settingsModel.Debug;
            settings.CultureInfo = settingsModel.CultureInfo;
            settings.DefaultCacheTime = 10;
            
            if(settingsModel.NonEventViews == null)
            {
                settingsModel.NonEventViews = new List<NonEventView>();
            }
            settingsModel.NonEventViews.ForEach(v => v.MonthlyIntervals = v.MonthlyIntervals == null ? new List<MonthlyInterval>() : v.MonthlyIntervals);

            return settingsModel;
        }

        /// <summary>
        /// Returns the stored settings as indented JSON with an ETag; errors become a 500 carrying
        /// the message.
        /// </summary>
        public ApiCollection ExportConfiguration()
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }
                
                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                JObject settingsObject = JObject.FromObject(settingsModel);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(settingsObject.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get export configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message, null);
            }
        }

        /// <summary>
        /// Saves through SaveConfiguration, which checks authentication and verifies the settings
        /// again. When the save response carries an error it is returned as is; otherwise the file
        /// is read back and returned as indented JSON, the same shape ExportConfiguration returns.
        /// </summary>
        public ApiCollection ImportConfiguration(string settings)
        {
            try
            {
                if (!IsAuthenticated())
                {
                    return Response_Unauthorized();
                }

                ApiCollection saved = SaveConfiguration(settings);
                if (saved.Collection.Error != null)
                    return saved;

                SettingsModel settingsModel = ReadFromSettingsFileJson<SettingsModel>();
                JObject settingsObject = JObject.FromObject(settingsModel);
                return Response_Ok_WithEtag(CreateCollection_SingleOk(settingsObject.ToString(Formatting.Indented)));
            }
            catch (Exception ex)
            {
                LogError("Failed to get import configuration", ex);
                return Response_InternalServerError("500", "Error", ex.Message, null);
            }
        }
    }
}
