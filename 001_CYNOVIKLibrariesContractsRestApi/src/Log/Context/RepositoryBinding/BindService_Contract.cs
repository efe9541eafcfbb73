/*
 * The service side of a contract, using the name, direction and system inherited from the service
 * base.
 */
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    public class BindService_Contract : BindBaseService
    {
        /// <summary>
        /// Unlike BindService, it writes no integration or relation lists: only Name, Direction as
        /// the enum name, and System when set.
        /// </summary>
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

            if (this.System != null)
            {
                writer.WritePropertyName("System");
                this.System.ToJson(writer);
            }

            writer.WriteEndObject();
        }
    }
}
