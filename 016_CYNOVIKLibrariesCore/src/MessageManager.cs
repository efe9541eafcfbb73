/*
 * Reads stored message bodies and message contexts from log databases, and runs paged searches for
 * tracked messages that can span several log databases. A body is stored either in fragments,
 * which MessageDataPartStream reads, or as one compressed blob, which
 * DecompressorFactory.Decompressor unpacks. Context dictionaries are decompressed and then masked
 * using the protected keys listed in a system parameter. A search first turns a relative time
 * interval into UTC dates and then picks the log databases in that range. For each database it
 * counts the hits, and fetches rows only while the requested page is still unfilled.
 * SearchCalculatePageAndOffset rewrites the page and offset fields on the shared SearchData
 * between databases.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using log4net;
using CYNOVIK.Libraries.Core.Exceptions;
using CYNOVIK.Libraries.DAL.Config;
using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Model.Config.Interfaces;
using CYNOVIK.Libraries.Model.Log;
using CYNOVIK.Libraries.Packager;

namespace CYNOVIK.Libraries.Core
{
    public class MessageManager
    {
        /// <summary>
        /// The connection string and domain user are kept so that helpers built per call (part
        /// streams, SystemParameterManager, LogDatabasesManager, SearchFieldValues) use the same
        /// connection and identity as the helpers built in the constructor.
        /// </summary>
        private readonly string connectionString;
        private readonly string domainUser;
        private AuditManager auditManager;
        private EventManager eventManager;
        private LogSearch logSearch;
        private MessageData messageDataContext;

        /// <summary>
        /// A single static logger is shared by every MessageManager instance, and the search uses
        /// it to report count mismatches and SQL errors.
        /// </summary>
        internal static readonly ILog log = LogManager.GetLogger("MessageManager");
        public MessageManager(string connectionString, string domainUser)
        {
            this.connectionString = connectionString;
            this.domainUser = domainUser;
            this.auditManager = new AuditManager(connectionString, domainUser);
            this.eventManager = new EventManager(connectionString, domainUser);
            this.messageDataContext = new MessageData(connectionString, domainUser);
            this.logSearch = new LogSearch(connectionString, domainUser);
        }

        public int GetNumberOfUnprocessed(int messageTypeId, LogDatabase logDatabase)
        {
            return this.eventManager.GetNumberOfUnprocessed(messageTypeId, logDatabase);
        }

        /// <summary>
        /// The whole body always ends up in one string: a fragmented body is read to the end
        /// through the part stream, and a single blob is decompressed in memory.
        /// </summary>
        public virtual string GetMessageBody(Guid messageGUID, LogDatabase logDatabase)
        {
            //Check if message is stored fragmented, use stream if this is the case.
            if (this.messageDataContext.SelectIsMessageFragmented(messageGUID, logDatabase))
            {
                //Create stream reader
                MessageDataPartStream reader = new MessageDataPartStream(connectionString, messageGUID, domainUser, logDatabase);
                // ReadToEnd joins every fragment into memory at once; GetMessageBodyStream returns
                // the reader itself instead.
                return reader.GetMessageBodyStream().ReadToEnd();
            }
            else
            {
                //In this case the message body is persisted as one object; decompress in memory and return.
                byte[] messageDataBytes;
                messageDataBytes = this.messageDataContext.SelectMessageBody(messageGUID, logDatabase);
                return DecompressorFactory.Decompressor.DecompressMessage(messageDataBytes);
            }
        }

        /// <summary>
        /// Returns true whenever SelectMessageBody yields any array, even an empty one. The full
        /// body bytes are loaded just to make this check.
        /// </summary>
        public virtual bool MessageBodyExists(Guid messageGuid, string server, LogDatabase logDatabase)
        {
            return this.messageDataContext.SelectMessageBody(messageGuid, logDatabase) != null;
        }
        
        /// <summary>
        /// Reads only the part at partIndex and returns null when that part has no data, so callers
        /// must check for null before reading.
        /// </summary>
        public virtual StreamReader GetMessageBody(Guid messageGUID, int partIndex, LogDatabase logDatabase)
        {
            byte[] messageDataBytes = this.messageDataContext.SelectMessageBody(messageGUID, partIndex, logDatabase);
            if (messageDataBytes == null)
            {
                return null;
            }

            return DecompressorFactory.Decompressor.DecompressMessageStreamReader(messageDataBytes);
        }

        /// <summary>
        /// Returns a StreamReader to the Message Body.  Recommended for large messages.
        /// </summary>
        public virtual StreamReader GetMessageBodyStream(Guid messageGUID, LogDatabase logDatabase)
        {
            // This uses the same fragmented-or-blob decision as the string overload, but it hands
            // back an unread StreamReader, and the caller is responsible for disposing it.
            if (this.messageDataContext.SelectIsMessageFragmented(messageGUID, logDatabase))
            {
                //Create stream reader
                var reader = new MessageDataPartStream(connectionString, messageGUID, domainUser, logDatabase);
                return reader.GetMessageBodyStream();
            }
            else
            {
                //In this case the message body is persisted as one object; decompress in memory and return as a stream reader.
                return DecompressorFactory.Decompressor.DecompressMessageStreamReader(this.messageDataContext.SelectMessageBody(messageGUID, logDatabase));
            }
        }

        /// <summary>
        /// SelectMessageContext reports through isCompressed whether the stored bytes are
        /// compressed, and DecompressContext uses that flag. The dictionary then goes through
        /// ProtectContextValues, so values of protected keys are replaced before this method
        /// returns.
        /// </summary>
        public Dictionary<string, object> GetMessageContext(Guid messageGUID, LogDatabase logDatabase )
        {
            byte[] sqlBinaryData;
            bool isCompressed;
            sqlBinaryData = this.messageDataContext.SelectMessageContext(messageGUID, logDatabase, out isCompressed);

            var decompressedobject = DecompressorFactory.Decompressor.DecompressContext(sqlBinaryData, isCompressed);

            return ProtectContextValues(decompressedobject);
        }

        /// <summary>
        /// Masks the dictionary in place and returns the same instance. A null or empty context is
        /// returned unchanged without reading the system parameter. Otherwise the
        /// ProtectedContextValues parameter is parsed as a JSON list, and each key found in the
        /// context gets that entry's DisplayValue, or "********" when DisplayValue is null.
        /// Example: context {Password: "abc", Id: 5} with list [{Key: "Password", DisplayValue:
        /// null}] becomes {Password: "********", Id: 5}. List keys that are absent from the context
        /// are ignored.
        /// </summary>
        public Dictionary<string, object> ProtectContextValues(Dictionary<string, object> messageContext)
        {

            if (messageContext != null && messageContext.Count > 0)
            {
                // A new SystemParameterManager is created on each call that has a non-empty
                // context.
                SystemParameterManager manager = new SystemParameterManager(connectionString, domainUser);
                var keyValueList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SystemParameterProtectedContextValuesObject>>(manager.GetByKey(SystemParameterKeys.ProtectedContextValues).Value);
                if (keyValueList.Count > 0)
                {
                    foreach (var keyValueObject in keyValueList)
                    {
                        if (messageContext.ContainsKey(keyValueObject.Key))
                        {
                            messageContext[keyValueObject.Key] = keyValueObject.DisplayValue != null ? keyValueObject.DisplayValue : "********";
                        }
                    }
                }
            }
            return messageContext;
        }

        /// <summary>
        /// Check if message context for the specified log database exists.
        /// </summary>
        public bool MessageContextExists(Guid messageGuid, string server, string database)
        {
            return this.messageDataContext.SelectMessageContext(messageGuid, server, database) != null;
        }

        /// <summary>
        /// Checks six filter categories in turn: Services, Integrations, Systems, EndPoints,
        /// MessageTypes and LogAgents. If the search gives none for a category the view restricts,
        /// it returns false. A restricted view therefore demands at least one selected item in each
        /// restricted category. It does not check that the selected items belong to the view.
        /// Example: a view with 2 Services and a search whose Services is null gives false, so the
        /// caller returns zero results.
        /// </summary>
        private bool IsValidSearchData(SearchData searchData, LogView logView)
        {
            if (searchData.Services == null || searchData.Services.Count == 0)
            {
                if (logView.Services.Count > 0)
                {
                    return false;
                }
            }

            if (searchData.Integrations == null || searchData.Integrations.Count == 0)
            {
                if (logView.Integrations.Count > 0)
                {
                    return false;
                }
            }

            if (searchData.Systems == null || searchData.Systems.Count == 0)
            {
                if (logView.Systems.Count > 0)
                {
                    return false;
                }
            }

            if (searchData.EndPoints == null || searchData.EndPoints.Count == 0)
            {
                if (logView.EndPoints.Count > 0)
                {
                    return false;
                }
            }

            if (searchData.MessageTypes == null || searchData.MessageTypes.Count == 0)
            {
                if (logView.MessageTypes.Count > 0)
                {
                    return false;
                }
            }

            if (searchData.LogAgents == null || searchData.LogAgents.Count == 0)
            {
                if (logView.LogAgents.Count > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns string.Empty whatever the input is. Because the caller assigns the result to
        /// searchData.OrderBy, any requested ordering is cleared before the per-database queries.
        /// </summary>
        private string CheckOrderByValidSearchData(SearchData searchData)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns a page of results gathered across log databases in date order of selection,
        /// together with the total hit count over all of them. SearchData is mutated along the way,
        /// so callers should not reuse the instance expecting its original paging values.
        /// </summary>
        public virtual SearchResults GetAllTrackedMessagesView(SearchData searchData, LogView logView, Guid correlationId)
        {

            // The running total adds the count from every database visited, including those that
            // are only counted and not queried, so the returned total covers all matches in the
            // interval.
            long totalNumberOfTrackedEvents = 0;
            // This empty result is what an invalid filter combination returns, with zero hits and
            // an empty list.
            SearchResults searchResults = new SearchResults()
            {
                SearchResult = new List<SearchResult>(),
                TotalNumberOfTrackedEvents = totalNumberOfTrackedEvents,
            };
            
            //When isSystemProperty is true we don't have to validate Intefaces, Services, Systems...
            if (!logView.IsSystemProperty && !IsValidSearchData(searchData, logView))
            {
                return searchResults; //0 Events from Mon view
            }


            //Set datetimes from/to into timeinterval
            searchData = this.GetSearchDateFromTimeInterval(searchData);

            // An outer SqlException catch wraps both the database lookup and the loop. The wrapped
            // exceptions thrown by the inner catch are not SqlExceptions, so they pass through the
            // outer catch untouched.
            try
            {
                List<LogDatabase> logDatabases = new LogDatabasesManager(connectionString, domainUser)
                    .SelectLogDatabasesInInterval(searchData.FromDate, searchData.ToDate, true);

                List<SearchResult> resultList = new List<SearchResult>();

                // The cleared OrderBy is set once, before any database is queried.
                searchData.OrderBy = CheckOrderByValidSearchData(searchData);

                // These values snapshot the caller's request: NumberOfItemsTotalToCollect keeps
                // the original page size and PageTotal the original page.
                // SearchCalculatePageAndOffset restores Page from PageTotal and overwrites
                // NumberOfItems on every call.
                searchData.NumberOfItemsTotalToCollect = searchData.NumberOfItems;
                searchData.NumberOfItemsOffset = 0;
                searchData.PageTotal = searchData.Page;


                foreach (var logDatabase in logDatabases)
                {
                    try
                    {
                        //Quick count

                        long numberOfTrackedEvents = this.logSearch.CountAllTrackedMessageView(searchData, logDatabase, correlationId);

                        // This accumulation happens before the fetch condition, so later databases
                        // see a total that includes this one.
                        totalNumberOfTrackedEvents = totalNumberOfTrackedEvents + numberOfTrackedEvents;

                        // A database is queried only if it has hits, the page is not full yet, and
                        // the running total has passed NumberOfItemsStart. Databases whose hits
                        // all fall at or before NumberOfItemsStart are counted but not fetched,
                        // and once the page is full the remaining databases are only counted.
                        if (numberOfTrackedEvents > 0 && resultList.Count < searchData.NumberOfItemsTotalToCollect && totalNumberOfTrackedEvents > searchData.NumberOfItemsStart)
                        {
                            //_SEARCH PARAMETERS_
                            //Set pages and offsets for pagination (this support messages from several LogDatabases using offset in the query)
                            //SearchCalculatePageAndOffset() metode:
                            // * totalNumberOfTrackedEvents is incrementing and finaly we have the total number of TrackedEvents in all databases.
                            // * resultSize - how many rows already fetched in this Manager SearchQuery
                            // * numberOfTrackedEvents - how many rows did the LogDatabase have in this search query (could be < numberOfTrackedEvents if NoOfItems is fetched already)
                            // var here is before the call to SearchCalculatePageAndOffset() and is the values from the defaults or the previous calculation in the loop

                            // |--ResultSize--------------|--||---------|--||---------|--|
                            //                     ||     numberOfTrackedEvents            ||
                            //            ||- totalNumberOfTrackedEvents  ||              ||
                            //  resultSize == totalNumberOfTrackedEvents  || totalNumberOfTrackedEvents
                            //                     ||                      ||
                            // -----------_________||______________________|------>

                            // if totalNumberOfTrackedEvents > NombOfItems Then no search is performed in next LogDb and search will return what is currently in resultList


                            searchData = this.SearchCalculatePageAndOffset(searchData, numberOfTrackedEvents, totalNumberOfTrackedEvents, resultList.Count);

                            //_SEARCH PARAMETERS_

                            IEnumerable<SearchResult> results;

                            // A null return from the search is replaced with an empty sequence.
                            results = this.logSearch.GetAllTrackedMessageView(searchData, logDatabase, correlationId) ?? Enumerable.Empty<SearchResult>();
                            if (results != null)
                            {
                                // Each returned row is tagged with the id of the database it came
                                // from, because rows from several databases end up in one list.
                                results.ToList().ForEach(s => s.LogDatabaseId = logDatabase.LogDatabaseId.Value);

                                resultList.AddRange(results);
                            }

                            // A null results is treated as an empty list above. A
                            // mismatch is only logged as a warning and does not fail the search.
                            if (((numberOfTrackedEvents - searchData.NumberOfItemsStart) != results.Count()) && resultList.Count != searchData.NumberOfItemsTotalToCollect)
                            {
                                log.Warn($"{correlationId} Search expected {numberOfTrackedEvents - searchData.NumberOfItemsStart + searchData.NumberOfItemsOffset}, but only got {results.Count()} Events, [{resultList.Count}/{searchData.NumberOfItemsTotalToCollect}]");

                            }
                            else
                            {
                                log.Debug($"{correlationId} Search found [{numberOfTrackedEvents - searchData.NumberOfItemsStart + searchData.NumberOfItemsOffset}/{results.Count()}] Events, showing: [{resultList.Count}/{searchData.NumberOfItemsTotalToCollect}]");
                            }
                        }
                    }
                    catch (SqlException sqlException)
                    {
                        //See http://msdn.microsoft.com/en-us/library/cc645611.aspx on SQL Server Error Messages
                        //Invalid column name
                        if (sqlException.Number == 208)
                        {
                            // Any SqlException inside the loop aborts the whole search, and the
                            // results already gathered from earlier databases are discarded. Error
                            // 208 becomes InvalidOrUnavailableLogDatabaseException, naming the
                            // server and database.
                            throw new InvalidOrUnavailableLogDatabaseException(logDatabase.Server, logDatabase.Database, sqlException);
                        }
                        else if (sqlException.Number == -2) //Timeout expired
                        {
                            // A timeout is rethrown as a plain Exception naming the database and
                            // server, with the SqlException kept as the inner exception.
                            throw new Exception($"Search failed due to a timeout querying the database '{logDatabase.Database}' on server '{logDatabase.Server}'.", sqlException);
                        }

                        //Other errors 
                        throw;
                    }
                }

                // The result fields are written only after every database has been visited without
                // error.
                searchResults.SearchResult = resultList;
                searchResults.TotalNumberOfTrackedEvents = totalNumberOfTrackedEvents;

                return searchResults;
            }
            catch (SqlException sqlException)
            {
                //Catching and rethrowing Sql Exception if the occur while searching, in order to enrich the exception with the Log View Id.
                // this can only happen when custom search fields are used in a log view-can be removed from monitor view.
                // Invalid cast
                if (searchData.SearchFields.Count > 0 && sqlException.ToString().IndexOf("Conversion failed when converting the varchar value") > -1 || sqlException.Number == 8114)
                {
                    //Add more data to exception and call it deduced Search Field exception. Audit log for easier understanding
                    log.Error($"{correlationId} Invalid configuration in Log View Id '{logView.MessageViewId}' Name '{logView.Name}' detected.", sqlException);
                    // Because && binds tighter than ||, this branch runs either when search fields
                    // exist and the message contains the conversion text, or for error 8114 on its
                    // own. The error is written to the log and the audit trail and then rethrown
                    // as InvalidSearchFieldExpressionException.
                    auditManager.Save($"WebClient: Invalid configuration in View '{logView.Name}' detected. Exception details: " + sqlException.ToString(), LogAuditLevel.Error);
                    throw new InvalidSearchFieldExpressionException(sqlException.Message, sqlException);
                }
                else
                {
                    // Every other SqlException is logged with the correlation id and rethrown
                    // unchanged.
                    log.Error($"{correlationId}: Error while searching", sqlException);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sets Page, NumberOfItemsOffset and NumberOfItems for the query on the current database.
        /// firstHit is the number of hits in the earlier databases. When the earlier hits do not
        /// end on a page boundary and still lie before NumberOfItemsStart, an offset pads them up
        /// to a whole page, and Page is lowered by the pages those earlier hits filled, never going
        /// below 1.
        /// </summary>
        public SearchData SearchCalculatePageAndOffset(SearchData searchData, long numberOfTrackedEvents, long totalNumberOfTrackedEvents, long resultSize)
        {
            searchData.NumberOfItemsOffset = 0;
            searchData.Page = searchData.PageTotal;

            // Example: 15 hits in the earlier databases and 30 here give a total of 45, so
            // firstHit is 15.
            long firstHit = totalNumberOfTrackedEvents - numberOfTrackedEvents;  // first index -1

            if (firstHit > 0)
            {
                //earch the database, adding resultset from onother "page"
                if (firstHit < searchData.NumberOfItemsStart && firstHit % searchData.NumberOfItems > 0)
                {
                    // Example with NumberOfItems 10, NumberOfItemsStart 20 and firstHit 15: 15 %
                    // 10 = 5, so the offset is 10 - 5 = 5.
                    searchData.NumberOfItemsOffset = searchData.NumberOfItems - (firstHit % searchData.NumberOfItems);
                }
                // Continuing the example: ceil((5 + 15) / 10) = 2 pages, so with PageTotal 3 the
                // Page becomes 1.
                int numberOfPagesTReduced = (int)Math.Ceiling((float)(searchData.NumberOfItemsOffset + firstHit) / searchData.NumberOfItems);

                if ((searchData.PageTotal - numberOfPagesTReduced) > 0)
                {
                    searchData.Page = searchData.PageTotal - numberOfPagesTReduced;
                }
                else
                {
                    searchData.Page = 1;
                }
            }

            // The query is limited to the rows still missing from the page. The loop calls this
            // method only while resultSize is below NumberOfItemsTotalToCollect, so the result
            // there is at least 1.
            searchData.NumberOfItems = searchData.NumberOfItemsTotalToCollect - resultSize;

            return searchData;
        }


        /// <summary>
        /// Runs only when a TimeInterval is set and SearchByDate is false; otherwise the explicit
        /// dates are kept. FromDate becomes now minus Quantity units and ToDate becomes now, both
        /// in UTC. Example: Quantity 2 with Unit Hour at 12:00 UTC gives 10:00 to 12:00. A unit not
        /// listed below leaves FromDate equal to the current time, which gives a near-empty window.
        /// </summary>
        private SearchData GetSearchDateFromTimeInterval(SearchData searchData)
        {
            if (searchData.TimeInterval != null && !searchData.SearchByDate)
            {
                TimeInterval interval = searchData.TimeInterval;
                int quantity = interval.Quantity * -1;
                DateTime calculatedDate = DateTime.UtcNow;
                if (interval.Unit == TimeUnit.Second)
                {
                    calculatedDate = calculatedDate.AddSeconds(quantity);
                }
                else if (interval.Unit == TimeUnit.Minute)
                {
                    calculatedDate = calculatedDate.AddMinutes(quantity);
                }
                else if (interval.Unit == TimeUnit.Hour)
                {
                    calculatedDate = calculatedDate.AddHours(quantity);
                }
                else if (interval.Unit == TimeUnit.Month)
                {
                    calculatedDate = calculatedDate.AddMonths(quantity);
                }
                else if (interval.Unit == TimeUnit.Week)
                {
                    // A week is treated as exactly 7 days.
                    calculatedDate = calculatedDate.AddDays(quantity * 7);
                }
                else if (interval.Unit == TimeUnit.Year)
                {
                    calculatedDate = calculatedDate.AddYears(quantity);
                }
                else if (interval.Unit == TimeUnit.Day)
                {
                    calculatedDate = calculatedDate.AddDays(quantity);
                }

                searchData.FromDate = calculatedDate;
                // UtcNow is read a second time here, so ToDate can be a few ticks later than the
                // instant FromDate was measured from.
                searchData.ToDate = DateTime.UtcNow;
            }

            return searchData;
        }

        /// <summary>
        /// A new SearchFieldValues context is created for each call, and the result is copied into
        /// a list.
        /// </summary>
        public virtual IList<SearchFieldValue> GetAllSearchFieldValuesForMessage(Guid eventId, string server, string database)
        {
            return (new SearchFieldValues(connectionString, domainUser)).SelectAllByMessageKey(eventId, server, database).ToList();
        }

    }
}
