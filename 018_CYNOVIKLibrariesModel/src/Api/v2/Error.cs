/*
 * Describes a failure reported in a Collection by its title, code and message.
 */
using System;
using System.ComponentModel.DataAnnotations;
namespace CYNOVIK.Libraries.Model.Api.v2
{
    public class Error
    {
        [Required]
        public string Title { get; set; }

        [Required]
        public string Code { get; set; }

        [Required]
        public string Message { get; set; }

        /// <summary>
        /// Prints the code first, then the title and message, each on its own CRLF-separated line.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Code: {0} \r\nTitle: {1}\r\nMessage: {2}", Code, Title, Message);
        }
    }
}
