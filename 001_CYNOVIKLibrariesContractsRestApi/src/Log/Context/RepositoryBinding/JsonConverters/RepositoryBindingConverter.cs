/*
 * A Json.NET converter for RepositoryBinding that only writes. CanRead is false, so
 * deserialization never reaches ReadJson. WriteJson hands the writer to the binding's own ToJson
 * layout.
 */
using System;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.JsonConverters
{
    public class RepositoryBindingConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(RepositoryBinding);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        public override bool CanRead
        {
            get { return false; }
        }

        /// <summary>
        /// The cast relies on CanConvert having matched, so value is a RepositoryBinding here.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            ((RepositoryBinding)value).ToJson(writer);
        }
    }
}
