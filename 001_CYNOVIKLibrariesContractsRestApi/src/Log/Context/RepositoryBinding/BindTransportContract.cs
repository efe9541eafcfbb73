/*
 * Root of a repository binding: a name with an optional service and an optional contract. The
 * public ToJson returns a compact JSON string by running the internal writer-based ToJson. That
 * method nests the service and contract objects through their own ToJson overrides.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    public class BindTransportContract
    {
        [StringLength(256)]
        public string Name { get; set; }

        public BindService Service { get; set; }

        public BindContract Contract { get; set; }

        public string ToJson()
        {
            var sb = new StringBuilder();
            // The StringBuilder is read only after the using block has disposed the writer.
            using (JsonWriter jsonWriter = new JsonTextWriter(new StringWriter(sb)))
            {
                // Formatting.None gives single-line output with no indentation or whitespace.
                jsonWriter.Formatting = Formatting.None;
                this.ToJson(jsonWriter);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the whole tree into an existing writer; the converter for RepositoryBinding also
        /// calls this.
        /// </summary>
        internal void ToJson(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            if (this.Service != null)
            {
                writer.WritePropertyName("Service");
                this.Service.ToJson(writer);
            }

            if (this.Contract != null)
            {
                writer.WritePropertyName("Contract");
                this.Contract.ToJson(writer);
            }

            writer.WriteEndObject();
        }
    }
}
