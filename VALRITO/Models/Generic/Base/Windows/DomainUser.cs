using System;
using Newtonsoft.Json;

namespace VALRITO.Models.Generic.Base.Windows
{
    /// <summary>
    /// A Windows account written "DOMAIN\User". It converts to and from its text both ways, and
    /// settings files hold it as that text.
    /// </summary>
    [JsonConverter(typeof(DomainUserJsonConverter))]
    public class DomainUser
    {
        private readonly string value;

        public DomainUser(string value)
        {
            this.value = value;
        }

        public static implicit operator string(DomainUser domainUser)
        {
            return domainUser == null ? null : domainUser.value;
        }

        public static implicit operator DomainUser(string value)
        {
            return value == null ? null : new DomainUser(value);
        }

        /// <summary>
        /// The part before the backslash; "" when there is none.
        /// </summary>
        public string GetDomain()
        {
            var separator = value.IndexOf('\\');
            return separator < 0 ? string.Empty : value.Substring(0, separator);
        }

        /// <summary>
        /// The part after the backslash; the whole text when there is none.
        /// </summary>
        public string GetUser()
        {
            return value.Substring(value.IndexOf('\\') + 1);
        }

        public override string ToString()
        {
            return value;
        }

        /// <summary>
        /// Reads and writes a DomainUser as its text.
        /// </summary>
        private class DomainUserJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(DomainUser);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return (DomainUser)(string)reader.Value;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue((string)(DomainUser)value);
            }
        }
    }
}
