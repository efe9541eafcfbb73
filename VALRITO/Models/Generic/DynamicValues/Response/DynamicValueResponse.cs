/*
 * Carries one ResourceResponse per resource, pairing each ResourceId with its Value text.
 */
using System.Collections.Generic;

namespace VALRITO.Models.Generic.DynamicValues.Response
{
    /// <summary>The answer of LoadDynamicValues.</summary>
    public class DynamicValueResponse
    {
        public List<ResourceResponse> Resources { get; set; }
    }
}
