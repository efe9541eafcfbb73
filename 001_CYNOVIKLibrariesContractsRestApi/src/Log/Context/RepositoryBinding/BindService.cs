/*
 * A service binding: a name, an optional direction and system, an optional integration, and lists
 * of external and internal service relations. ToJson writes them all as one JSON object. Each
 * child is nested through its own ToJson, and anything that is unset is skipped.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding.Base;
using Newtonsoft.Json;

namespace CYNOVIK.Libraries.Contracts.RestApi.Log.Context.RepositoryBinding
{
    public class BindService : BindBaseService
    {
        public BindIntegration Integration { get; set; }

        public List<BindService_ExternalRelation> ExternalServiceRelations { get; set; }

        public List<BindService_InternalRelation> InternalServiceRelations { get; set; }

        internal override void ToJson(JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(this.Name);

            // Direction is written as the enum name, e.g. "TwoWaySend" rather than 11; when it is
            // null the property is left out.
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

            if (this.Integration != null)
            {
                writer.WritePropertyName("Integration");
                this.Integration.ToJson(writer);
            }

            // A null or empty list writes no property at all, so readers never see an empty array
            // here.
            if (this.ExternalServiceRelations != null && this.ExternalServiceRelations.Count > 0)
            {
                writer.WritePropertyName("ExternalServiceRelations");
                writer.WriteStartArray();
                // Each relation writes a complete object, so the property holds an array of
                // objects.
                foreach (var serviceRelation in this.ExternalServiceRelations)
                    serviceRelation.ToJson(writer);
                writer.WriteEndArray();
            }

            if (this.InternalServiceRelations != null && this.InternalServiceRelations.Count > 0)
            {
                writer.WritePropertyName("InternalServiceRelations");
                writer.WriteStartArray();
                foreach (var serviceRelation in this.InternalServiceRelations)
                    serviceRelation.ToJson(writer);
                writer.WriteEndArray();
            }
            
            writer.WriteEndObject();
        }
    }
}
