/*
 * An external relation to another service: a name and an optional system.
 */
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    public class BindService_ExternalRelation : BindBaseItem
    {
        public BindSystem System { get; set; }

        /// <summary>
        /// Writes Name always and System only when it is set, as a nested object built by the base
        /// ToJson.
        /// </summary>
        internal override void ToJson(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            if (this.System != null)
            {
                writer.WritePropertyName("System");
                this.System.ToJson(writer);
            }

            writer.WriteEndObject();
        }
    }
}
