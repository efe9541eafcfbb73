using System;
using Newtonsoft.Json;

namespace VALRITO.Models.Generic.Base.Windows
{
    /// <summary>
    /// Writes a DomainUser as its text and reads it back from a JSON string (null stays null).
    /// </summary>
    public class DomainUserJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DomainUser);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.Value == null ? null : new DomainUser(reader.Value.ToString());
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value == null ? null : value.ToString());
        }
    }
}
