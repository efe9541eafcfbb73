/*
 * Pairs an event Guid with a list of search field values.
 */
using System;
using System.Collections.Generic;

namespace CYNOVIK.Libraries.Model.Log
{
    public class Index
    { 
        public IList<SearchFieldValue> SearchFieldValues { get; set; }
        public Guid EventId { get; set; }  
    }
}
