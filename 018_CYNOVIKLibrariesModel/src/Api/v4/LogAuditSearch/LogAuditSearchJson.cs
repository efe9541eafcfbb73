/*
 * Request body for searching the log audit trail by time window, users, levels, operation,
 * functions and correlation id, with ordering and paging.
 */
using CYNOVIK.Libraries.Model.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace CYNOVIK.Libraries.Model.Api.v4.LogAuditSearch
{
    public class LogAuditSearchJson
    {
        /// <summary>
        /// Nullable bounds, so either end of the window may be left open in the request.
        /// </summary>
        public DateTimeOffset? From { get; set; }
        public DateTimeOffset? To { get; set; }
        public List<string> Users { get; set; }
        public List<int> Levels { get; set; }
        public string Operation { get; set; }
        public List<string> Functions { get; set; }
        /// <summary>
        /// Nullable, so a search need not be tied to one correlation.
        /// </summary>
        public Guid? CorrelationId { get; set; }
        /// <summary>
        /// A free string; nothing here limits which values are accepted.
        /// </summary>
        public string OrderBy { get; set; }
        public int NumberOfItems { get; set; }
        public int Page { get; set; }
    }
    
}
