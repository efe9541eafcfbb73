/*
 * A contract binding: a name plus an optional system, service and integration, each written as a
 * nested object by its own ToJson.
 */
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    public class BindContract : BindBaseItem
    {
        public BindSystem System { get; set; }

        public BindService_Contract Service { get; set; }

        public BindIntegration Integration { get; set; }

        /// <summary>
        /// Opens and closes its own object, so the caller must already have written the property
        /// name in front of it.
        /// </summary>
        internal override void ToJson(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            // Null children are left out rather than written as null, so the JSON holds only the
            // parts that were set.
            if (this.System != null)
            {
                writer.WritePropertyName("System");
                this.System.ToJson(writer);
            }

            if (this.Service != null)
            {
                writer.WritePropertyName("Service");
                this.Service.ToJson(writer);
            }

            if (this.Integration != null)
            {
                writer.WritePropertyName("Integration");
                this.Integration.ToJson(writer);
            }

            writer.WriteEndObject();
        }
    }
}
