/*
 * Collects the inputs for fetching a search field's values for one event from a given log
 * database: a page number, an item count and a filter text.
 */
using System;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v4.FlowEventDetails
{
    public class FlowEventDetailsSearchFieldValueQueryParameters
    {
        public Guid EventId { get; set; }
        public int SearchFieldId { get; set; }
        public LogDatabase LogDatabase { get; set; }
        public int NumberOfItems { get; set; }
        public int Page { get; set; }
        public string Filter { get; set; }
    }
}
