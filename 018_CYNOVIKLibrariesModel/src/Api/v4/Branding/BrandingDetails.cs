using System;

namespace CYNOVIK.Libraries.Model.Api.v4.Branding
{
    /// <summary>
    /// Branding data sent to clients. Icon and Logo are raw image bytes.
    /// </summary>
    public class BrandingDetails
    {
        public string Name { get; set; }

        /// <summary>
        /// Auto-property with a public setter, assignable by setter-based deserialization
        /// and object initializers.
        /// </summary>
        public string Version { get; set; }

        public string DisplayName { get; set; }

        public byte[] Icon { get; set; }

        public byte[] Logo { get; set; }

        public string CompanyName { get; set; }

        public string WebSite { get; set; }

        public string SupportSendBugReport { get; set; }

        public string SupportSendFeatureRequest { get; set; }
    }
}
