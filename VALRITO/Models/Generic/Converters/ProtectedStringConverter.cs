using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VALRITO.Models.Generic.Converters
{
    /// <summary>
    /// Converts the string values of a settings model as its ProtectedStringConverterSettings say.
    /// A string with no protected value behind it is read and written as it is.
    /// </summary>
    public class ProtectedStringConverter : JsonConverter
    {
        private readonly ProtectedStringConverterSettings settings;
        private readonly Dictionary<string, string> protectedValues;

        public ProtectedStringConverter(ProtectedStringConverterSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Uses the model's own protected values, for Decrypt.
        /// </summary>
        public ProtectedStringConverter(ProtectedStringConverterSettings settings, IProtectedModel model)
        {
            this.settings = settings;
            protectedValues = model == null ? null : model.ProtectedValues;
        }

        /// <summary>
        /// Reads masked texts back as the values in the dictionary.
        /// </summary>
        public ProtectedStringConverter(ProtectedModelReplacementDictionary replacementDictionary)
        {
            settings = ProtectedStringConverterSettings.UseReplacementDictionary;
            protectedValues = replacementDictionary;
        }

        /// <summary>
        /// Only takes part when there are protected values to put in; otherwise the serializer
        /// reads and writes every string itself, and a text that looks like a date stays as it is.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string) && protectedValues != null && protectedValues.Count > 0;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var value = reader.TokenType == JsonToken.Date ? JsonConvert.ToString(reader.Value).Trim('"') : reader.Value == null ? null : reader.Value.ToString();
            return settings == ProtectedStringConverterSettings.UseReplacementDictionary ? Unmask(value) : value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var text = (string)value;
            writer.WriteValue(settings == ProtectedStringConverterSettings.Decrypt ? Unmask(text) : text);
        }

        private string Unmask(string value)
        {
            string protectedValue;
            if (value != null && protectedValues != null && protectedValues.TryGetValue(value, out protectedValue))
                return protectedValue;
            return value;
        }
    }
}
