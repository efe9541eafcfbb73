/*
 * Base of the repository binding items: a Name capped at 256 characters by data annotation, and a
 * ToJson hook that subclasses override.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base
{
    public class BindBaseItem
    {
        [StringLength(256)]
        public string Name { get; set; }

        /// <summary>
        /// Writes a one-property object holding only Name, as in {"Name":"X"}; a null Name is
        /// written as null.
        /// </summary>
        internal virtual void ToJson(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);
            writer.WriteEndObject();
        }
    }
}
