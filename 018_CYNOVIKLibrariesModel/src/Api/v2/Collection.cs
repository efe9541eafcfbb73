/*
 * Top-level response envelope holding a version and href, the returned items with their links,
 * queries, a template for new data, paging details and an optional error. ApiCollection reads
 * Items and Pagination from it when converting to typed objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class Collection
    {
        public Collection()
        {

        }

        /// <summary>
        /// Stores each argument as given, so the lists stay shared with the caller.
        /// </summary>
        public Collection(string version, Uri href, List<Item> items, List<Link> links,
            List<Object> queries, Template template, Pagination pagination, Error error)
        {
            this.Version = version;
            this.Href = href;
            this.Items = items;
            this.Links = links;
            this.Queries = queries;
            this.Template = template;
            this.Pagination = pagination;
            this.Error = error;

        }
        [Required]
        public string Version { get; set; }

        [Required]
        public Uri Href { get; set; }

        public List<Item> Items { get; set; }

        public List<Link> Links { get; set; }

        public List<Object> Queries { get; set; }

        public Template Template { get; set; }

        public Pagination Pagination { get; set; }

        public Error Error { get; set; }

    }
}
