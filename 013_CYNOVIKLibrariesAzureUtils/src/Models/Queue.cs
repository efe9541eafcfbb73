/*
 * Plain data model for a queue: its name, a nullable length, and nullable first-message insertion
 * and expiration times.
 */
using System;

namespace CYNOVIK.Libraries.Azure.Utils.Models
{
    public  class Queue
    {
        public string Name { get;  set; }
        public DateTimeOffset? FirstMessageInsertionTime { get; set; }
        public DateTimeOffset? FirstMessageExpirationTime { get; set; }
        public int? Length { get;  set; }
    }
}
