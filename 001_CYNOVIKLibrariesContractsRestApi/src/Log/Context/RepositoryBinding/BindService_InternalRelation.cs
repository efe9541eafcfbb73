using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    /// <summary>
    /// Internal relation: a name, an optional direction (written as the enum name) and the system
    /// the Logging Service files the related service under (not written).
    /// </summary>
    public class BindService_InternalRelation : BindBaseItem
    {
        public LogEventEndPointDirection? Direction { get; set; }

        public BindSystem System { get; set; }

        internal override void ToJson(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            if (this.Direction.HasValue)
            {
                writer.WritePropertyName("Direction");
                writer.WriteValue(this.Direction.Value.ToString());
            }

            writer.WriteEndObject();
        }
    }
}
