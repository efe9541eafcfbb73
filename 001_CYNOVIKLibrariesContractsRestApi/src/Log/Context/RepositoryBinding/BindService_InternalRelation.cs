using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    /// <summary>
    /// Internal relation: a name and an optional direction, written as the enum name. It has no
    /// system.
    /// </summary>
    public class BindService_InternalRelation : BindBaseItem
    {
        public LogEventEndPointDirection? Direction { get; set; }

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
