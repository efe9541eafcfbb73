/*
 * Plain data model holding an id, plus a nullable length and nullable first-message insertion and
 * expiration times.
 */
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public  class Message
    {
        public string Id { get;  set; }
        public DateTimeOffset? FirstMessageInsertionTime { get; set; }
        public DateTimeOffset? FirstMessageExpirationTime { get; set; }
        public int? Length { get;  set; }
    }
}
