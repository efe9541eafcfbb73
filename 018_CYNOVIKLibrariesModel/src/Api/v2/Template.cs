/*
 * Data template of a Collection; the lower-case member name is kept as-is in JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class Template
    {

        [Required]
        public List<Object> data { get; set; }

    }
}
