/*
 * Exposes flow searches as thin pass-throughs to a LogSearch context: single-event details, paged
 * search field values with their count, and flow results in flat, grouped and lazily grouped
 * forms, each with matching counts. Every method hands its parameters unchanged to the method of
 * the same name on the context and returns that context's result.
 */
using System.Collections.Generic;

using CYNOVIK.Libraries.DAL.Log;
using CYNOVIK.Libraries.Model.Log.Search;
using CYNOVIK.Libraries.Model.Config;
using CYNOVIK.Libraries.Core.Interfaces;
using CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails;
using CYNOVIK.Libraries.Model.Api.v4.FlowSearchResult;

namespace CYNOVIK.Libraries.Core
{
    public class LogSearchManager : BaseManager
    {
        #region Constructors

        private readonly LogSearch logSearchContext;

        public LogSearchManager(string databaseConnectionString, string currentUser)
         : base(databaseConnectionString, currentUser)
        {
            // The context is built from the connection string and user that the BaseManager
            // constructor stored.
            logSearchContext = new LogSearch(_databaseConnectionString, _currentUser);
        }
        #endregion

        #region Flow Details

        public FlowEventDetailsEvent FlowEvent(System.Guid eventId, LogDatabase logDatabase, int numberOfSearchFieldValues)
        {
            // numberOfSearchFieldValues and logDatabase are passed to the context unchanged.
            return logSearchContext.FlowEvent(eventId, logDatabase, numberOfSearchFieldValues);
        }

        public List<FlowEventDetailsSearchFieldValue> FlowSearchFieldValues(FlowEventDetailsSearchFieldValueQueryParameters queryParameters)
        {
            return logSearchContext.FlowSearchFieldValues(queryParameters);
        }

        public int FlowSearchFieldValuesCount(FlowEventDetailsSearchFieldValueQueryParameters queryParameters)
        {
            // This count takes the same query parameters as FlowSearchFieldValues, so a page and
            // its total can come from one parameter object.
            return logSearchContext.FlowSearchFieldValuesCount(queryParameters);
        } 

        #endregion
        #region Flow Search Result

        public List<FlowSearchResultEvent> FlowSearch(SearchParameters searchParameters)
        {
            return logSearchContext.FlowSearch(searchParameters);
        }

        public FlowSearchCount FlowSearchCount(SearchParameters searchParameters)
        {
            return logSearchContext.FlowSearchCount(searchParameters);
        }

        public FlowSearchCountGroupBy FlowSearchCount_GroupBy(SearchParameters searchParameters)
        {
            // The grouped count and the grouped and lazily grouped result lists all take the same
            // SearchParameters as the flat search.
            return logSearchContext.FlowSearchCount_GroupBy(searchParameters);
        }

        public List<FlowSearchResultGroupBy> FlowSearch_GroupBy(SearchParameters searchParameters)
        {
            return logSearchContext.FlowSearch_GroupBy(searchParameters);
        }

        public List<FlowSearchResultLazyGroupBy> FlowSearch_LazyGroupBy(SearchParameters searchParameters)
        {
            return logSearchContext.FlowSearch_LazyGroupBy(searchParameters);
        } 

        #endregion
    }
}
