/*
 * Reads Windows event logs through EventLogSession queries built from EventLogOptions. It either
 * counts the matching events for each configured log or returns one page of full event details.
 * GetEventLogs produces the counts, and ConvertToResources turns each count into a resource
 * status. ActionList builds one page of records together with pagination and filter data. Both
 * readers go through CreateLogReader, which turns the options into an XPath filter via
 * CreateQueryString. Both also switch the thread culture to en-US before reading and restore the
 * saved culture afterward, so every culture-sensitive step in between runs under en-US, including
 * parsing ClearDateTime and FormatDescription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WindowsHost.Eventing.Reader;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Data;
using CYNOVIK.MonitorAgent.WindowsServer.Models.Settings;
using CYNOVIK.MonitorAgent.WindowsServer.Models;
using CYNOVIK.Libraries.Contracts.DataContracts;
using VALRITO.Models.Generic.Mustache.Fields;
using VALRITO.Models.Generic.Mustache.Actions;
using VALRITO.Models.Generic.Mustache.ViewModels;
using System.Globalization;
using System.Threading;
using System.Xml;
using VALRITO.Libraries.Common.Generic;
using System.IO;
using System.Security.Principal;
using Action = VALRITO.Models.Generic.Mustache.Actions.Action;

namespace CYNOVIK.MonitorAgent.WindowsServer.Helpers
{
    /// <summary>
    /// Holds no fields; the only state it touches is the current thread's culture, which the two
    /// reading methods swap and restore.
    /// </summary>
    public class EventLogHelper
    {
        /// <summary>
        /// Returns one EventLogData per option. It counts every event that matches that option's
        /// filter and, if asked, keeps one description. The reader runs forward (oldest first) and
        /// fetches records in batches of 100; the batch size changes only the number of records per
        /// fetch, not the count.
        /// </summary>
        internal static List<EventLogData> GetEventLogs(string address, List<EventLogOptions> eventLogOptions) 
        {
            //Workaround for FormatDescription bug
            var current = StartFormatDescriptionBugFix();

            var eventLogs = new List<EventLogData>();
            // Grouping by LogName only reorders the output. For example, options A:System,
            // B:Application, C:System produce results in the order A, C, B, because groups follow
            // the first appearance of each log name.
            var groupedLogs = eventLogOptions.GroupBy(e => e.LogName);

            foreach (var groupedLog in groupedLogs)
            {
                foreach (var eventLogOption in groupedLog)
                {
                    var eventLog = new EventLogData { Name = eventLogOption.Name, LogName = eventLogOption.LogName };

                    // A separate session to address is opened and disposed for every option, even
                    // when options share a log name.
                    using (var session = new EventLogSession(address))
                    {
                        using (var r = CreateLogReader(session, eventLogOption, 100, false))
                        {
                            while (true)
                            {
                                // ReadEvent returns null once the query is exhausted, which ends
                                // the loop; each record is disposed as soon as it has been
                                // counted.
                                using (var eventRecord = r.ReadEvent())
                                {
                                    if (eventRecord == null)
                                    {
                                        break;
                                    }

                                    eventLog.Count++;
                                    // Because the reader runs forward, the stored text is the
                                    // description of the oldest matching event; later events only
                                    // raise Count.
                                    if (eventLogOption.ShowFirstLogText && eventLog.FirtsLogText == null)
                                    {
                                        eventLog.FirtsLogText = eventRecord.FormatDescription();
                                    }
                                }
                            }
                        }
                    }

                    eventLogs.Add(eventLog);
                }
            }

            // Puts back the culture captured at the start, so the calling thread does not stay on
            // en-US after the call.
            Thread.CurrentThread.CurrentCulture = current;

            return eventLogs;
        }

        /// <summary>
        /// Sets the thread culture to en-US and hands back the culture that was active before. The
        /// caller must assign that value back to CurrentCulture when it finishes, as GetEventLogs
        /// and ActionList do at their ends.
        /// </summary>
        private static CultureInfo StartFormatDescriptionBugFix()
        {
            var current = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            return current;
        }



        /// <summary>
        /// Maps each EventLogData on the server object to one resource in the EventLog category.
        /// The log name goes into the description, and the status is derived from the event count.
        /// </summary>
        internal static List<Resource> ConvertToResources(WindowsServerObject windowsServer)
        {
            var resources = new List<Resource>();

            foreach (var eventLog in windowsServer.EventLogs)
            {
                var resource = new Resource
                {
                    ApplicationId = windowsServer.ApplicationId,
                    CategoryId = WindowsServerCategories.EventLog,
                    Name = eventLog.Name,
                    Description = $"Log name: {eventLog.LogName}",
                    StatusCode = ResourceStatusCode.Unknown
                };

                // Any matching event marks the resource Critical; a count of zero leaves it
                // Unknown, since this method sets no other status.
                if (eventLog.Count > 0)
                {
                    resource.StatusCode = ResourceStatusCode.Critical;
                }

                // LogText is assigned only when a description was captured, so with none it keeps
                // whatever Resource defaults to.
                if (eventLog.FirtsLogText != null)
                {
                    resource.LogText = eventLog.FirtsLogText;
                }
                resources.Add(resource);
            }

            return resources;
        }

        /// <summary>
        /// Both actions receive the same defaultFields list instance rather than copies, so a
        /// change made through one action's Fields is seen by the other.
        /// </summary>
        internal static IEnumerable<Action> GetActions(List<Field> defaultFields)
        {
            var actions = new List<Action>();

            actions.Add(new Action 
            { 
                ActionId = Guid.Parse("40F54F3F-3083-4FC7-A4C6-79B309A151BA"),
                Name = "EventLog_List",
                DisplayName = "List Events",
                Description = "Displays a list of the monitored events",
                Method = "GET",
                Fields = defaultFields
            });

            actions.Add(new Action 
            { 
                ActionId = Guid.Parse("9CA437F2-5C56-42CA-AA53-F703F78B7CDA"),
                Name = "EventLog_Clear",
                DisplayName = "Clear",
                Description = "Clears the resource current error state",
                Method = "POST",
                Fields = defaultFields
            });

            return actions;
        }



        /// <summary>
        /// Returns one page of event details for a single option, newest first, together with
        /// pagination and an echo of the filter settings. Pages are numbered from 1, and a page of
        /// 0 or below selects no records. Every matching event is still read, because the total
        /// count is needed for pagination.
        /// </summary>
        internal static object ActionList(string address, EventLogOptions eventLogOption, string cultureInfo, int page, int numberOfItems)
        {
            //Workaround for FormatDescription bug
            var current = StartFormatDescriptionBugFix();

            int totalNumberOfItems = 0;
            var records = new List<object>();

            using (var session = new EventLogSession(address))
            {
                // Reverse direction makes the newest events come first; the batch size equals the
                // page size, so roughly one fetch covers a page.
                using (var r = CreateLogReader(session, eventLogOption, numberOfItems, true))
                {
                    int i = 0;
                    int a = 0;
                    while (true)
                    {
                        using (var eventRecord = r.ReadEvent())
                        {
                            if (eventRecord == null)
                            {
                                break;
                            }
                            
                            // The total counts every matching event, including those skipped
                            // below, so it reflects the whole filtered log.
                            totalNumberOfItems++;
                            i++;

                            // Keeps only positions (page-1)*numberOfItems+1 through
                            // page*numberOfItems. For example, page 3 with 10 items keeps i from
                            // 21 to 30; on page 1 the first clause is false, so i from 1 to 10 is
                            // kept.
                            if (page > 1 && i <= (page - 1) * numberOfItems || i > (page * numberOfItems))
                            {
                                continue;
                            }

                            var eventLevelIcon = "";
                            var eventLevel = eventRecord.LevelDisplayName;

                            a++;

                            // Levels 0 and 4 share the information icon, 3 is warning, 2 is error
                            // and 1 is critical; any other level leaves the icon empty.
                            switch (eventRecord.Level)
                            {
                                case 0:
                                case 4:
                                    eventLevelIcon = "fa-info-circle ico-success";
                                    break;
                                case 3:
                                    eventLevelIcon = "fa-exclamation-triangle ico-warning";
                                    break;
                                case 2:
                                    eventLevelIcon = "fa-times-circle ico-danger";
                                    break;
                                case 1:
                                    eventLevelIcon = "fa-times-circle ico-source-error";
                                    break;
                            }

                            // Missing TimeCreated or UserId values are shown as "N/A". The XML is
                            // indented for display and falls back to the raw text if it cannot be
                            // parsed.
                            records.Add(new
                             {
                                 Level = eventLevel,
                                 LevelIcon = eventLevelIcon,
                                 Created = eventRecord.TimeCreated == null ? "N/A" : eventRecord.TimeCreated.Value.ToFormatedDateTime(cultureInfo),
                                 EventId = eventRecord.Id,
                                 Source = eventRecord.ProviderName,
                                 Description = eventRecord.FormatDescription(),
                                 Xml = PrettyPrintXML(eventRecord.ToXml()),
                                 EventRecordId = eventRecord.RecordId,
                                 UserId = (eventRecord.UserId != null) ? eventRecord.UserId.Value : "N/A",
                                 MachineName = eventRecord.MachineName,
                                 TaskDisplayName = eventRecord.TaskDisplayName
                             });

                            continue;
                        }
                    }
                }
            }


            // Pagination receives the total number of matching events, not just the records on
            // this page, so GeneratePages can compute every page.
            var pagination = new PaginationViewModel
            {
                NumberOfItems = numberOfItems,
                Page = page,
                TotalNumberOfItemsAvailable = totalNumberOfItems
            };
            pagination.Pages = pagination.GeneratePages();

            var clearDateTimeText = "N/A";
            var clearDateTime = new DateTime();            
            // Because this runs before the culture is restored, ClearDateTime is parsed with en-US
            // rules, the same rules CreateQueryString used. A missing or unparseable value shows
            // as "N/A".
            if (!string.IsNullOrWhiteSpace(eventLogOption.ClearDateTime) && DateTime.TryParse(eventLogOption.ClearDateTime, out clearDateTime)) 
            {
                clearDateTimeText = clearDateTime.ToFormatedDateTime(cultureInfo);
            }

            // Filter repeats the option settings that shaped the query, so the display can show
            // which levels, sources and event IDs were applied.
            var data = new 
            {
                Name = eventLogOption.Name,
                Pagination = pagination,
                Records = records,
                Filter = new 
                {
                    ClearDateTime = clearDateTimeText,
                    LogName = eventLogOption.LogName,
                    LevelInformation = eventLogOption.LevelInformation,
                    LevelWarning = eventLogOption.LevelWarning,
                    LevelError = eventLogOption.LevelError,
                    LevelCritical = eventLogOption.LevelCritical,
                    Sources = eventLogOption.Sources,
                    InstancesIDs = eventLogOption.InstanceIds
                }
            };

            Thread.CurrentThread.CurrentCulture = current;

            return data;
        }

        /// <summary>
        /// Parses the XML, writes it indented as UTF-8 into a memory stream, and reads it back as a
        /// string. If any step throws, the input text is returned unchanged.
        /// </summary>
        private static string PrettyPrintXML(string xml)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);

                var ms = new MemoryStream();
                var writer = new XmlTextWriter(ms, Encoding.UTF8) { Formatting = Formatting.Indented };
                doc.WriteContentTo(writer);
                writer.Flush();
                ms.Flush();

                // Rewinds the stream after writing, so the reader starts from the first byte
                // instead of at the end.
                ms.Position = 0;

                StreamReader sr = new StreamReader(ms);

                return sr.ReadToEnd();
            }
            catch
            {
                return xml;
            }
        }

        /// <summary>
        /// Creates a reader over the option's log name, filtered by the XPath from
        /// CreateQueryString and bound to the given session. The caller sets the direction and the
        /// batch size.
        /// </summary>
        private static EventLogReader CreateLogReader(EventLogSession session, EventLogOptions eventLogOption, int numberOfItems, bool reverseDirection)
        {
            var queryString = CreateQueryString(eventLogOption);
            var query = new EventLogQuery(eventLogOption.LogName, PathType.LogName, queryString);
            query.Session = session;
            query.ReverseDirection = reverseDirection;
            var reader = new EventLogReader(query);
            reader.BatchSize = numberOfItems;

            return reader;
        }

        private static string CreateQueryString(EventLogOptions eventLogOption)
        {
            //Create a query for level options
            var levelQuery = "";
            if (eventLogOption.LevelInformation)
            {
                if (!string.IsNullOrWhiteSpace(levelQuery))
                {
                    levelQuery += " or ";
                }
                levelQuery += "Level=4 or Level=0"; //Level 4 = Information and Level = 0 = LogAlways
            }
            if (eventLogOption.LevelWarning)
            {
                if (!string.IsNullOrWhiteSpace(levelQuery))
                {
                    levelQuery += " or ";
                }
                levelQuery += "Level=3";
            }
            if (eventLogOption.LevelError)
            {
                if (!string.IsNullOrWhiteSpace(levelQuery))
                {
                    levelQuery += " or ";
                }
                levelQuery += "Level=2";
            }
            if (eventLogOption.LevelCritical)
            {
                if (!string.IsNullOrWhiteSpace(levelQuery))
                {
                    levelQuery += " or ";
                }
                levelQuery += "Level=1";
            }
            if (!string.IsNullOrWhiteSpace(levelQuery))
            {
                // The parentheses keep the "or" list grouped, so it is not mixed with the "and"
                // that joins it to the other parts.
                levelQuery = $"({levelQuery})";
            }

            //Create a query for event id
            var instanceIdQuery = "";
            // InstanceIds and Sources are read without null checks, so callers must supply lists,
            // which may be empty.
            if (eventLogOption.InstanceIds.Count > 0)
            {
                foreach (var instanceId in eventLogOption.InstanceIds)
                {
                    if (!string.IsNullOrWhiteSpace(instanceIdQuery))
                    {
                        instanceIdQuery += " or ";
                    }
                    instanceIdQuery += $"EventID = {instanceId.Value}";
                }
                instanceIdQuery = $"({instanceIdQuery})";
            }

            //Create a query for clear date time
            var dateTimeQuery = "";
            var clearDateTime = new DateTime();
            if (!string.IsNullOrWhiteSpace(eventLogOption.ClearDateTime) && DateTime.TryParse(eventLogOption.ClearDateTime, out clearDateTime))
            {
                var timeSpan = DateTime.Now - clearDateTime;
                // Keeps events created within the time since the clear. For example, a span of
                // 5430.7 seconds is cast to 5430 before multiplying, giving a limit of 5430000 ms.
                // A clear time in the future yields a negative limit.
                dateTimeQuery = $"TimeCreated[timediff(@SystemTime) <= {(long)timeSpan.TotalSeconds * 1000}]";
            }

            //Create a query for sources
            var sourceQuery = "";
            foreach (var source in eventLogOption.Sources)
            {
                if (!string.IsNullOrWhiteSpace(sourceQuery))
                {
                    sourceQuery += " or ";
                }
                var sourceName = source.Name ?? "";
                // Names containing an apostrophe are wrapped in double quotes, with any double
                // quotes removed from the name; all other names use single quotes.
                var quote = sourceName.Contains("'") ? "\"" : "'";
                if (quote == "\"")
                {
                    sourceName = sourceName.Replace("\"", "");
                }
                sourceQuery += $"@Name={quote}{sourceName}{quote}";
            }
            if (!string.IsNullOrWhiteSpace(sourceQuery))
            {
                sourceQuery = $"Provider[{sourceQuery}]";
            }

            //Joins all the queries
            var queries = new List<string> { sourceQuery, levelQuery, instanceIdQuery, dateTimeQuery };
            // Empty parts are dropped, so the join never produces an empty operand around "and".
            queries = queries.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();

            var joinedQueries = "";
            if (queries.Count > 0)
            {
                joinedQueries = $"[{queries.Aggregate((t, n) => $"{t} and {n}")}]";
            }

            // When no filter is set, the query is *[System], which matches every event in the log.
            var q1 = $"*[System{joinedQueries}]";            
            return q1;
        }
    }
}
