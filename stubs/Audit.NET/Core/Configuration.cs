// Stand-in for Audit.Core.Configuration (Audit.NET library, not served to this build): global audit
// settings. Only the member part 017 (DAL) reads.
using Newtonsoft.Json;

namespace Audit.Core
{
    public static class Configuration
    {
        /// <summary>
        /// Settings for serializing audited items: nulls and reference loops are left out.
        /// </summary>
        public static JsonSerializerSettings JsonSettings { get; set; } = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
    }
}
