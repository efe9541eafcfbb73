/*
 * Pairs a SearchResult payload with a string-keyed map of untyped context values.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Model.Config;

namespace CYNOVIK.Libraries.Model.Api.v1_0
{
    public class EventMessage
    {
        public SearchResult Message { get; set; }
        public IDictionary<string,object> Context { get; set; }
    }
}
