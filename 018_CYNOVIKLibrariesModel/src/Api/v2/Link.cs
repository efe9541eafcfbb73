/*
 * A related resource with a required href and relation name, plus an optional display name.
 */
using System;
using System.ComponentModel.DataAnnotations;
namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class Link
    {
        [Required]
        public Uri Href { get; set; }

        [Required]
        public string Rel { get; set; }

        public string Name { get; set; }
    }
}
