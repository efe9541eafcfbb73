/*
 * Extension methods that append the four audit properties to a JSON object being written with
 * Newtonsoft's JsonTextWriter, in the order CreatedBy, Created, ChangedBy, Changed.
 */
using Newtonsoft.Json;
using System;

namespace CYNOVIK.Libraries.Model.Transfigures.Writers
{
    public static class CreatedChanged
    {
        /// <summary>
        /// Writes only name-value pairs, so the caller must already have opened an object with
        /// WriteStartObject and must close it afterwards.
        /// </summary>
        public static void Write(this JsonTextWriter writer, string createdBy, DateTime created, string changedBy, DateTime changed)
        {
            writer.WritePropertyName("CreatedBy");
            writer.WriteValue(createdBy);

            writer.WritePropertyName("Created");
            writer.WriteValue(created);

            writer.WritePropertyName("ChangedBy");
            writer.WriteValue(changedBy);

            writer.WritePropertyName("Changed");
            writer.WriteValue(changed);
        }

        /// <summary>
        /// Same as the DateTime overload, but it takes offsets, so the time zone offset is written
        /// into the JSON as well.
        /// </summary>
        public static void Write(this JsonTextWriter writer, string createdBy, DateTimeOffset created, string changedBy, DateTimeOffset changed)
        {
            writer.WritePropertyName("CreatedBy");
            writer.WriteValue(createdBy);

            writer.WritePropertyName("Created");
            writer.WriteValue(created);

            writer.WritePropertyName("ChangedBy");
            writer.WriteValue(changedBy);

            writer.WritePropertyName("Changed");
            writer.WriteValue(changed);
        }
    }
}
